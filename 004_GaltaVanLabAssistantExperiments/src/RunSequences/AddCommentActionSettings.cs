using System;


using GaltaVan.DataSets;
using GaltaVan.DataSets.Serialization;
using GaltaVan.Serialization;

using GaltaVan.LabAssistant.Devices;

using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Experiments.RunSequences {
	/// <summary>
	/// Run-sequence settings for the <see cref="AddCommentAction"/>.
	/// </summary>
	[Serializable]
	public class AddCommentActionSettings : DataSetSequenceItemSettings {
		/// <summary>
		/// Creates a new instance of the settings object.
		/// </summary>
		public AddCommentActionSettings()
			: base() {

			DataSet ds = SettingsData;
			// Declares the "text" entry with a null initial value, so Text is null until set and
			// ValidateSettings reports it as missing.
			ds.setString("text", "Comment", null);
		}

		/// <summary>
		/// Copy constructor.
		/// </summary>
		/// <param name="other"></param>
		private AddCommentActionSettings(AddCommentActionSettings other)
			: base(other) {
		}

		#region Overrides and implementation of SequenceItemSettings

		public override SequenceItemSettings Clone() {
			return new AddCommentActionSettings(this);
		}
		/// <summary>
		/// Overrides only to forward to the base; all settings live in the shared data set, so
		/// there are no extra fields to copy.
		/// </summary>
		public override bool Assign(SequenceItemSettings other) {
			return base.Assign(other);
		}
		#endregion

		#region Fields and properties

		/// <summary>
		/// Gets or sets the text that will be added as a comment.
		/// </summary>
		public string Text {
			// Text is stored in the settings data set under "text", so it is saved and cloned
			// along with the other settings data.
			get { return GetString("text"); }
			set { SetString("text", value); }
		}
		#endregion

	}
}
