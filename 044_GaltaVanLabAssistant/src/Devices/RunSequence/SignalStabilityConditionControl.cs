/*
 * Builds a fixed-layout editor for a signal stability condition and binds every field to the
 * condition's settings data set, which getDataSet hands to the bound controls. Four radio buttons
 * share one level key, and four masked edits hold the window length, the slope limit, the standard
 * deviation limit and the maximum wait. The controls are laid out in rows before the validator is
 * created. A read-only editor only sets ReadOnlyDefault on each of them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.DeviceTypes;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.RunSequence
{
	/// <summary>
	/// Settings editor of a <see cref="SignalStabilityCondition"/>: the stability level, and for a
	/// custom (advanced) level the window length and the slope and scatter limits; the maximum
	/// wait applies to every level. The edits are bound to the condition's settings data set.
	/// </summary>
	public class SignalStabilityConditionControl : UserControl, IDataSetProvider
	{
		/// <summary>
		/// Returned by getDataSet, so every bound radio and edit reads and writes this one data
		/// set.
		/// </summary>
		private readonly SignalStabilityConditionSettings m_settings;
		private readonly SequenceSettingsControlValidator m_validator;
		private readonly SubscriberRadioButton[] levelRadios;
		private readonly SubscriberEdit[] edits;

		public SignalStabilityConditionControl(SignalStabilityCondition item, IValidationStateProvider validationStateProvider, ISequenceOperandsProvider operandsProvider, bool readOnly)
		{
			// The settings back the bound controls, so they are taken before the controls exist.
			m_settings = item.Settings;

			SuspendLayout();
			// All four radios share DataSetKey SignalConditionTags.Level and differ only by their
			// level cast to int in Tag. Rows 0 to 3 take tab indexes 0 to 3.
			levelRadios = new SubscriberRadioButton[] {
				AddLevel("Low stability", SignalConditionsLevel.Loose, 0),
				AddLevel("Moderate stability", SignalConditionsLevel.Medium, 1),
				AddLevel("High stability", SignalConditionsLevel.Tight, 2),
				AddLevel("Custom stability:", SignalConditionsLevel.Advanced, 3) };
			// Rows 4 to 7 follow the radios, so tab order continues from 4 and matches the order
			// on screen.
			edits = new SubscriberEdit[] {
				AddEdit("Window length:", "windowLength", "##h##m##s", true, 4),
				AddEdit("Slope less than:", "slopeLess", "###.", false, 5),
				AddEdit("Std. dev. less than:", "stdDevLess", "###.", false, 6),
				AddEdit("Maximum wait:", "maxWaitDuration", "##h##m##s", true, 7) };
			// The height fits eight rows at a 26 px pitch: 8 * 26 + 8 = 216, and the last row
			// starts at 8 + 7 * 26 = 190.
			Size = new Size(300, 8 * 26 + 8);
			ResumeLayout(false);

			// Created only after ResumeLayout, so all eight bound controls already belong to this
			// control when the validator receives it.
			m_validator = new SequenceSettingsControlValidator(this, item, validationStateProvider, operandsProvider);

			// Read-only mode touches only ReadOnlyDefault; the bindings and values stay as they
			// are.
			if (readOnly)
			{
				foreach (SubscriberRadioButton radio in levelRadios)
					radio.ReadOnlyDefault = true;
				foreach (SubscriberEdit edit in edits)
					edit.ReadOnlyDefault = true;
			}
		}

		private SubscriberRadioButton AddLevel(string text, SignalConditionsLevel level, int row)
		{
			SubscriberRadioButton radio = new SubscriberRadioButton();
			radio.DataSetKey = SignalConditionTags.Level;
			radio.Tag = (int)level;
			radio.Text = text;
			// Rows start at y = 8 and are 26 px apart, so the custom radio in row 3 sits at y =
			// 86.
			radio.Location = new Point(6, 8 + row * 26);
			radio.Size = new Size(200, 17);
			radio.TabIndex = row;
			radio.ValueTransfer = ValueTransfer.Set;
			Controls.Add(radio);
			return radio;
		}

		private SubscriberEdit AddEdit(string text, string key, string format, bool isTime, int row)
		{
			Label label = new Label();
			label.Text = text;
			// The label sits 2 px below its edit in the same row. For row 4 the label is at y =
			// 114 and the edit at y = 112.
			label.Location = new Point(24, 10 + row * 26);
			label.Size = new Size(120, 16);
			Controls.Add(label);

			SubscriberEdit edit = new SubscriberEdit();
			edit.DataSetKey = key;
			edit.Format = format;
			// The two parse flags are always opposite: time fields parse relative times, and the
			// numeric fields parse a prefix instead.
			edit.ParsePrefix = !isTime;
			edit.ParseRelativeTime = isTime;
			edit.Location = new Point(150, 8 + row * 26);
			edit.Size = new Size(90, 20);
			edit.TabIndex = row;
			edit.ValueTransfer = ValueTransfer.Set;
			Controls.Add(edit);
			return edit;
		}

		#region IDataSetProvider Members

		public DataSet getDataSet()
		{
			return m_settings.SettingsData;
		}

		#endregion
	}
}
