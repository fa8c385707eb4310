// Stand-in for the COM+ catalog attributes (System.EnterpriseServices). Only the construction
// string is read (by ServicedComponent); the others are declarations that do nothing here.
namespace System.EnterpriseServices
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ConstructionEnabledAttribute : Attribute
	{
		private string m_sDefault = "";
		private bool m_bEnabled = true;

		public ConstructionEnabledAttribute() { }
		public ConstructionEnabledAttribute(bool val) { m_bEnabled = val; }
		public string Default { get { return m_sDefault; } set { m_sDefault = value; } }
		public bool Enabled { get { return m_bEnabled; } set { m_bEnabled = value; } }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class SecurityRoleAttribute : Attribute
	{
		public SecurityRoleAttribute(string role) { }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class JustInTimeActivationAttribute : Attribute
	{
		public JustInTimeActivationAttribute() { }
		public JustInTimeActivationAttribute(bool val) { }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ObjectPoolingAttribute : Attribute
	{
		public ObjectPoolingAttribute() { }
		/// <summary>
		/// The pool sizes passed here are dropped and Enabled starts false;
		/// System.EnterpriseServices keeps them as MinPoolSize and MaxPoolSize and starts Enabled
		/// true.
		/// </summary>
		public ObjectPoolingAttribute(int minPoolSize, int maxPoolSize) { }
		public bool Enabled { get; set; }
		public int MinPoolSize { get; set; }
		public int MaxPoolSize { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class EventTrackingEnabledAttribute : Attribute
	{
		public EventTrackingEnabledAttribute() { }
		public EventTrackingEnabledAttribute(bool val) { }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ComponentAccessControlAttribute : Attribute
	{
		public ComponentAccessControlAttribute() { }
		public ComponentAccessControlAttribute(bool val) { }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class AutoCompleteAttribute : Attribute
	{
		public AutoCompleteAttribute() { }
		public AutoCompleteAttribute(bool val) { }
	}
}
