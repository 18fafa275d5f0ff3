/*
 * Declares ExtensionAttribute so extension methods like ToFormatType can be defined.
 */
namespace System.Runtime.CompilerServices
{
	public class ExtensionAttribute : Attribute
	{
	}
}
