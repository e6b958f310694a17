namespace Reef.Content;

/// <summary>How a species lives in the tank; School steers each kind its own way.</summary>
public enum Behavior { Cruiser, Host, School, Bottom, Visitor, Solitary, Mid }
