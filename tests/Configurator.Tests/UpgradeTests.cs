/*
 * Runs PostUpgrade with product version 1.1.0 recorded and the repository's rails/version.txt in
 * the install folder. It pumps messages while result is 1 and then expects 2, an "Upgrade Failed!"
 * box, a stopped animation timer, and two lines in PostUpgrade.log.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace Configurator.Tests
{
    public class UpgradeTests
    {
        [Fact]
        public void ReadsBothVersionsThenStopsWhereNoBackendServiceIsInstalled()
        {
            Host.Product.SetValue("Version", "1.1.0");
            string version = Path.Combine(Host.Repository, "rails", "version.txt");
            File.Copy(version, Host.InstallPath + "\\rails\\version.txt", true);
            // The assembly version is the text of version.txt with ".0" added as its fourth part.
            Assert.Equal(File.ReadAllText(version).Trim() + ".0", Program.getMyVersion());
            using (Dialogs dialogs = new Dialogs())
            {
                PostUpgrade form = new PostUpgrade();
                form.Show();
                // Waits up to 20 seconds while result is still 1.
                Dialogs.Pump(delegate { return form.result != 1; }, 20);
                Assert.Equal(2, form.result);
                Assert.True(dialogs.Shown("Upgrade Failed!"));
                form.Close();
                // Reading a PreUpgrade field from the form works because PostUpgrade is a
                // PreUpgrade.
                Assert.False(((System.Windows.Forms.Timer)typeof(PreUpgrade).GetField("animationTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Enabled);
            }
            string log = File.ReadAllText(Path.Combine(Host.InstallPath + "\\rails\\log", "PostUpgrade.log"));
            Assert.Contains("Examining new product version", log);
            Assert.Contains("Could not determine the user account being used for the service.", log);
        }
    }
}
