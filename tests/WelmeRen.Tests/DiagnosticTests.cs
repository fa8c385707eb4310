/*
 * Shows how DiagnosticInfo picks a diagnostic for a device's reason. Wider and narrower entries
 * are added one at a time, and each new entry changes the path that is returned.
 */
using System;
using Xunit;

namespace WelmeRen.Tests
{
	public class DiagnosticTests
	{
		[Fact]
		public void TheMostSpecificDiagnosticForAComponentsReasonIsFound()
		{
			using (Server server = new Server())
			using (Lan lan = new Lan())
			using (NetworkDevice device = new NetworkDevice())
			using (DiagnosticInfo diagnostics = new DiagnosticInfo())
			{
				lan.AddDeviceFromIQ("dev1", 2, 0, "Terminal", "CK", "CK30");
				// This reason is longer than the "Low battery" entries added later, and those
				// entries still match it.
				device.SetReasonByQueueName("dev1", "Low battery level");
				// Before any diagnostic has been added, the lookup gives null.
				Assert.Null(diagnostics.GetDiagnosticPath("dev1"));

				diagnostics.AddDiagnosticByTfm("*", "*", "*", "*", "/diag/any.htm");
				Assert.Equal("/diag/any.htm", diagnostics.GetDiagnosticPath("dev1"));
				// An exact type, family and model beats the all-wildcard entry when both accept
				// any reason.
				diagnostics.AddDiagnosticByTfm("Terminal", "CK", "CK30", "*", "/diag/ck30.htm");
				Assert.Equal("/diag/ck30.htm", diagnostics.GetDiagnosticPath("dev1"));
				// A diagnostic for the reason wins over one for any reason, however wide its type.
				diagnostics.AddDiagnosticByTfm("Terminal", "*", "*", "Low battery", "/diag/terminal.htm");
				Assert.Equal("/diag/terminal.htm", diagnostics.GetDiagnosticPath("dev1"));
				// Matching type, family, model and reason together beats the type-only entry for
				// the same reason.
				diagnostics.AddDiagnosticByTfm("Terminal", "CK", "CK30", "Low battery", "/diag/ck30-battery.htm");
				Assert.Equal("/diag/ck30-battery.htm", diagnostics.GetDiagnosticPath("dev1"));
			}
		}
	}
}
