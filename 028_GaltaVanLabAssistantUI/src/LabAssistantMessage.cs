/*
 * Shows localized message boxes whose text, and optionally title, come from resource keys. Every
 * public overload forwards to the four-argument Show, passing null for a missing title key or
 * argument list. That method resolves the strings and hands them to AdvMessageBox. Both
 * ShowOptional overloads also forward to Show with no title key.
 */
using System;
using System.Windows.Forms;

using GaltaVan.Core;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.UI {
    public class LabAssistantMessage {
        #region Public API
        public static DialogResult Show (IWin32Window owner, string msgKey, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defButton) {
            return Show(owner, msgKey, null, null, buttons, icon, defButton);
        }

        public static DialogResult Show(IWin32Window owner, string msgKey, object[] args, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defButton) {
            return Show(owner, msgKey, null, args, buttons, icon, defButton);
        }

        public static DialogResult Show(IWin32Window owner, string msgKey, string titleKey, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defButton) {
            return Show(owner, msgKey, titleKey, null, buttons, icon, defButton);
        }

        public static DialogResult Show(IWin32Window owner, string msgKey, string titleKey, object[] args, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defButton) {
            string str = LabAssistantResources.GetDefaultString (msgKey);
            string title;
            // With no title key, the application name is used as the title.
            if (titleKey == null) {
                title = LabAssistantCore.ApplicationName;
            } else {
                title = LabAssistantResources.GetDefaultString (titleKey);
            }
            string msg;
            // When arguments are given, the resolved text is used as a format string. For example,
            // "{0} points" with args {3} becomes "3 points". Without arguments the text is shown
            // unformatted, so braces stay literal.
            if (args != null) {
                msg = String.Format(str, args);
            }
            else {
                msg = str;
            }
            return AdvMessageBox.Show (owner, msg, title,
                buttons, icon, defButton);
        }

        public static DialogResult ShowOptional (
            IWin32Window owner, string msgKey,
            object[] args,
            MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defButton) {
            return Show(owner, msgKey, null, args, buttons, icon, defButton);
        }

        public static DialogResult ShowOptional (
            IWin32Window owner, string msgKey,
            MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defButton) {
            return Show(owner, msgKey, null, null, buttons, icon, defButton);
        }
        #endregion
    }
}
