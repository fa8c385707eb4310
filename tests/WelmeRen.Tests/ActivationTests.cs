using System;
using Xunit;

namespace WelmeRen.Tests
{
	public class ActivationTests
	{
		[Fact]
		public void ServerVersionIsTheInformationalVersion()
		{
			using (LanEnumeration lanEnumeration = new LanEnumeration())
			{
				Assert.Equal("1.0.260801", lanEnumeration.ServerVersion);
			}
		}

		[Fact]
		public void ComponentsCreatedInsideComponentsAreConstructed()
		{
			using (Server server = new Server())
			using (Lan lan = new Lan())
			{
				// GetLanState creates a LanEnumeration of its own, which throws until constructed.
				Assert.Equal(3, lan.GetLanState(1));
			}
		}
	}
}
