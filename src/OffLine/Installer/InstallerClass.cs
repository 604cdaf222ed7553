/*
 * Registers an install-time component that runs once the install is committed. It sets the working
 * directory to the folder holding this assembly and starts the main executable from there.
 * Install, Commit and Rollback only defer to the base installer.
 */
using System.ComponentModel;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Microsoft.Shell;

namespace OffLine.Installer
{
    /// <summary>
    /// Marks the class so install tooling discovers and runs it.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerClass : System.Configuration.Install.Installer
    {
        public InstallerClass()
        {
            this.Committed += new System.Configuration.Install.InstallEventHandler(MyInstaller_Committed);
            this.Committing += new System.Configuration.Install.InstallEventHandler(MyInstaller_Committing);

        }

        #region Event
        private void MyInstaller_Committing(object sender, System.Configuration.Install.InstallEventArgs e)
        {
        }

        private void MyInstaller_Committed(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            // Any error while changing directory or starting the process is caught and dropped, so
            // the commit step never raises from here.
            try
            {
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                Process.Start(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\VallaDex.exe");
            }
            catch
            {

            }
        }
        #endregion

        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }
    }
}
