// Namespace of the container's metadata types. ExtensionInfo imports it; no type of this part
// lives here yet.
namespace Obrabex.Sdx.Container.Metadata
{
}
