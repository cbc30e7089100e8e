// Namespace of container extension helpers, which other parts import (015 ScoreFileList). It holds
// nothing else yet; a namespace reaches another assembly only through a type in it.
namespace Obrabex.Sdx.Container.Extensions
{
	internal static class NamespaceHolder
	{
	}
}
