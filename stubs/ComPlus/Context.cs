// Stand-in for the COM+ context (System.EnterpriseServices): the caller's roles are those of
// Thread.CurrentPrincipal, which the host sets; completing a transaction vote does nothing more.
using System.Threading;

namespace System.EnterpriseServices
{
	public sealed class ContextUtil
	{
		private ContextUtil()
		{
		}

		public static void SetComplete()
		{
		}
	}

	public sealed class SecurityCallContext
	{
		private SecurityCallContext()
		{
		}

		public static SecurityCallContext CurrentCall
		{
			get { return new SecurityCallContext(); }
		}

		public bool IsCallerInRole(string role)
		{
			return Thread.CurrentPrincipal != null && Thread.CurrentPrincipal.IsInRole(role);
		}
	}
}
