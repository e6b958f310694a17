namespace Reef.Render { }
namespace Reef.Rendering { }
