/*
 * Controls one UI domain of the embedded client. After creation the controlling domain hands it
 * its SystemControl; the base class then gets a borderless main form with DevExpress styling, and
 * startup installs a user-level check and a security settings editor. Raising the user level to
 * system manager requires a password dialog.
 */
using System;

using System.Windows.Forms ;
using System.Drawing ;

using GaltaVan.Diagnostics ;
using GaltaVan.Util ;

using GaltaVan.LabAssistant.AppBase;
using GaltaVan.LabAssistant.Core ;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.WatchDog;
using GaltaVan.LabAssistant.Devices ;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Embedded	{
    /// <summary>
    /// This class is created when a new AppDomain is started.
    /// Its purpose is to act as a remotable object that can
    /// be accessed to control the new AppDoman.
    /// </summary>
	public class EmbeddedDomainRunner : DomainRunner	{
        private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(EmbeddedDomainRunner));

        public EmbeddedDomainRunner()	{
        }


        /// <summary>
        /// Initialize remote system control.
        /// Called from the domain login tracker when the domain runner is created.
        /// </summary>
        /// <param name="remoteControl"></param>
        public void InitSystemControl(SystemControl remoteControl) {
            // Adopts the passed instance so SystemControl.Current in this domain is the
            // controlling domain's one, then sets the channel LEDs to 0.
            SystemControl.Init(remoteControl);
            SystemControl.Current.SetChannelLeds(0);
        }

        protected override Form CreateMainForm() {
            // These DevExpress look-and-feel settings are global to the domain and are set before
            // the main form is built.
            DevExpress.LookAndFeel.UserLookAndFeel.Default.UseDefaultLookAndFeel = false;
            DevExpress.LookAndFeel.UserLookAndFeel.Default.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Style3D;
            DevExpress.LookAndFeel.UserLookAndFeel.Default.UseWindowsXPTheme = true;

            EmbeddedForm mf = new EmbeddedForm();
            mf.FormBorderStyle = FormBorderStyle.None;
            // Manual start position is needed for the Location below to take effect; the form sits
            // at 0,0 with a 1024 by 768 client area and no border.
            mf.StartPosition = FormStartPosition.Manual;
            mf.WindowState = FormWindowState.Normal;
            mf.ClientSize = new Size (1024, 768);
            mf.Location = new Point(0, 0);
            return mf;
        }

        protected override bool IsEmbedded {
            get {
                return true;
            }
        }

        protected override void PerformInit() {
        }

        protected override void PerformStartup() {
            // Installs the check the settings form consults before a user level change.
            SettingsForm.UserLevelValidator = new UserLevelValidator();

            SecuritySettingsManager.RegisterSettingsEditor(
                StandardAcoTypeIds.SecurityServer,
                typeof(SecurityServerGeneralSettingsForm),
                100);
        }


        private class UserLevelValidator : IUserLevelValidator	{
            public bool CanChangeUserLevel(UserLevel newLevel) {
                // Only a switch to SystemManager needs the system password dialog; any result
                // other than OK denies it, and every other level is allowed without a prompt.
                if (newLevel == UserLevel.SystemManager) {
                    using (CheckSystemPasswordForm checkForm = new CheckSystemPasswordForm()) 	{
                        if (checkForm.ShowDialog() == DialogResult.OK) {
                            return true;
                        }
                    }
                    return false;
                }
                return true;
            }
        }


        /// <summary>
        /// Defers entirely to the base check.
        /// </summary>
        public override bool AllowShutDown(out string shutDownMessage, SessionId initiatingSession) {
            return base.AllowShutDown (out shutDownMessage, initiatingSession);
        }
	}
}
