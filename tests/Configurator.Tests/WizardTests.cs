/*
 * Steps the configurator form's wizard from Begin to RunAsUser and back, reaching its private
 * wizard field and service-settings close handler through reflection. A Dialogs scope is opened
 * before the form so the dialogs shown during the run can be checked, and the log file is checked
 * only after that scope is disposed and the form closed.
 */
using System.IO;
using System.Reflection;
using Gui.Wizard;
using Xunit;

namespace Configurator.Tests
{
    public class WizardTests
    {
        [Fact]
        public void OpensOnBeginAndMovesWithNextAndBack()
        {
            string log = Path.Combine(Host.InstallPath + "\\rails\\log", "configurator.log");
            using (Dialogs dialogs = new Dialogs())
            {
                Configurator form = new Configurator();
                // The wizard is private, so "wizard1" must match the form's field name, or
                // GetField returns null and this line throws.
                Wizard wizard = (Wizard)typeof(Configurator).GetField("wizard1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                form.Show();
                Dialogs.Pump(delegate { return dialogs.Shown("Unsupported OS"); }, 10);
                Assert.Equal("Begin", wizard.Page.Name);
                Assert.True(wizard.NextEnabled);
                Assert.False(wizard.BackEnabled);

                wizard.Next();
                Assert.Equal("RunAsUser", wizard.Page.Name);

                // Mono keeps no registry permissions: RunAsUser's CloseFromNext reports it and keeps the page.
                wizard.Next();
                Assert.Equal("RunAsUser", wizard.Page.Name);
                Assert.True(dialogs.Shown("Installation Error"));

                wizard.Back();
                Assert.Equal("Begin", wizard.Page.Name);

                // A port that is not a number keeps the service settings page.
                form.Controls.Find("HTTPPort", true)[0].Text = "eighty";
                // Index 0 and the page list go straight to the handler, which must leave
                // ServiceSettings as the args' page because "eighty" is not a port number.
                PageEventArgs next = new PageEventArgs(0, wizard.Pages);
                typeof(Configurator).GetMethod("SrvSettings_CloseFromNext", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, next });
                Assert.Equal("ServiceSettings", next.Page.Name);
                form.Close();
            }
            Assert.True(File.Exists(log));
        }
    }
}
