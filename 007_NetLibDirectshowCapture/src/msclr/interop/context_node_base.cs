/*
 * Base type for the marshalling helpers, with a static flag set to true.
 */
namespace msclr.interop
{
	internal class context_node_base
	{
		public static global::System.Boolean _Needs_Context = true;
	}
}
