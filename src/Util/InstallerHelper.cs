/*
 * Installer class discovered by the .NET installation tooling through RunInstaller(true). After
 * the base commit completes, it creates the registry identity values through
 * Program.GerarGuidToken, the same step that Topshelf's AfterInstall runs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;

namespace WindowsServiceClient.Util
{
    [RunInstaller(true)]
    public class InstallerHelper : Installer
    {
        private IContainer components;

        public InstallerHelper()
        {
            InitializeComponent();
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);

            //Cria as chaves para a identificação do endpoint
            Program.GerarGuidToken();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
