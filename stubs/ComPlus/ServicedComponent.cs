// Stand-in for COM+ (System.EnterpriseServices), which does not run here. Creating a component
// activates it as COM+ does: when its class is ConstructionEnabled, Construct receives the
// construction string (the attribute's Default) before any member runs. Dispose works.
using System;

namespace System.EnterpriseServices
{
	public abstract class ServicedComponent : IDisposable
	{
		protected ServicedComponent()
		{
			object[] construction = GetType().GetCustomAttributes(typeof(ConstructionEnabledAttribute), true);
			if (construction.Length > 0 && ((ConstructionEnabledAttribute)construction[0]).Enabled)
			{
				Construct(((ConstructionEnabledAttribute)construction[0]).Default);
			}
		}

		protected internal virtual void Construct(string s)
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
