/*
 * Attaches to a settings control's Validating event and, each time it fires, revalidates the
 * sequence item's settings and reconciles the result with the errors previously recorded for that
 * item. Errors that are still present are shown next to the matching child control and keep focus
 * from leaving. Errors that are gone are cleared from the display and from the record.
 */
#region Using Directives

using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Marshalling;
using GaltaVan.Threading;
using GaltaVan.ComponentModel;

#endregion

namespace GaltaVan.LabAssistant.Devices.DeviceTypes
{
    /// <summary>
    /// Control validator for sequence device settings controls.
    /// </summary>
    public class SequenceSettingsControlValidator
    {
        private Control m_control;
        private GaltaVan.LabAssistant.Devices.RunSequences.RunSequenceItem m_item;
        private RunSequences.IValidationStateProvider m_validationStateProvider;
        private RunSequences.ISequenceOperandsProvider m_operandsProvider;

        public SequenceSettingsControlValidator(Control control,
            RunSequences.RunSequenceItem item,
            RunSequences.IValidationStateProvider validationStateProvider,
            RunSequences.ISequenceOperandsProvider operandsProvider)
        {
            m_control = control;
            m_item = item;
            m_validationStateProvider = validationStateProvider;
            m_operandsProvider = operandsProvider;

            m_control.Validating += new CancelEventHandler(m_control_Validating);
        }

        /// <summary>
        /// Searches depth-first in pre-order. A control matches when it is a subscriber control
        /// with the given DataSetKey or has a data binding on that field. The first match is
        /// returned, with ctrl itself checked before its children, and null is returned when
        /// nothing in the tree matches.
        /// </summary>
        private Control GetControl(Control ctrl, string key)
        {
            if (ctrl is LabAssistant.UI.ISubscriberControl && 
                ((LabAssistant.UI.ISubscriberControl)ctrl).DataSetKey == key)
            {
                return ctrl;
            }
            else
            {
                foreach (Binding db in ctrl.DataBindings)
                {
                    if (db.BindingMemberInfo.BindingField == key)
                        return ctrl;
                }

                foreach (Control childControl in ctrl.Controls)
                {
                    Control c = GetControl(childControl, key);
                    if (c != null)
                        return c;
                }

                return null;
            }
        }

        private void m_control_Validating(object sender, CancelEventArgs e)
        {
            // This is skipped when another handler has already cancelled validation.
            if (!e.Cancel)
            {
                RunSequences.ValidationErrors newErrors = m_item.ValidateSettings(m_operandsProvider);
                RunSequences.ValidationErrors oldErrors;

                if (m_validationStateProvider != null)
                    oldErrors = m_validationStateProvider.CurrentErrors.GetValidationErrors(
                        m_item.Settings.InstanceId)  ;
                else
                    oldErrors = new RunSequences.ValidationErrors();

                // Only keys in the old error set are visited. With no state provider that set is
                // empty, so the ErrorProvider dereferences below are reached only when a provider
                // exists.
                foreach (KeyValuePair<object, string> kvp in oldErrors.GetErrors())
                {
                    if (newErrors.HasError(kvp.Key))
                    {
                        // Non-string keys have no control to mark, but they still cancel
                        // validation.
                        if (kvp.Key is string)
                        {
                            Control ctrl = GetControl(m_control, (string)kvp.Key);
                            if (ctrl != null)
                                m_validationStateProvider.ErrorProvider.SetError(ctrl, kvp.Value);
                        }

                        // Cancelling keeps focus on the control while this error persists.
                        e.Cancel = true;
                    }
                    else
                    {
                        if (kvp.Key is string)
                        {
                            Control ctrl = GetControl(m_control, (string)kvp.Key);
                            if (ctrl != null)
                                m_validationStateProvider.ErrorProvider.SetError(ctrl, null);
                        }

                        oldErrors.RemoveError(kvp.Key);
                    }
                }
            }
        }

    }
}
