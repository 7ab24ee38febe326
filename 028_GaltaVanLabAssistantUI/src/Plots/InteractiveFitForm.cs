/*
 * Shows a fit's parameters as rich-text labels in the results panel, then fills them with fitted
 * values. SetFitParameters must run before SetFitResults, because it stores the parameter array
 * and creates the labels that SetFitResults looks up by parameter Id. Both end by refreshing
 * button state from the fitter.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.LabAssistant.UI.Plots
{
	internal class InteractiveFitForm : InteractionFormBase
	{
		private InteractiveFitterMode interactiveFitter;
		private InteractiveFitParameter[] fitParameters;
		/// <summary>
		/// One label per parameter Id, reused across calls to SetFitParameters; entries are never
		/// removed.
		/// </summary>
		private Hashtable parameterLabels = new         Hashtable();


		/// <summary>
		/// Constructor.
		/// </summary>
		public InteractiveFitForm(InteractiveFitterMode interactiveFitter):
			base(interactiveFitter)
		{
			this.interactiveFitter = interactiveFitter;
			ShowExtrapolateButton = true;
			UpdateButtons();
		}

		private void UpdateButtons()
		{
			EnableExtrapolateButton = interactiveFitter.CanExtrapolate;
			EnableSubtractButton = interactiveFitter.CanSubtract;
		    ShowSubtractButton = interactiveFitter.ImplementsSubtract;
		}


		internal void SetFitParameters(InteractiveFitParameter[] fitParameters)
		{
			Control[] controls = new Control[resultsPanel.Controls.Count];
			resultsPanel.Controls.CopyTo(controls, 0);
			resultsPanel.SuspendLayout();
			// Cached labels for parameters missing from the new list stay in the table but leave
			// the panel.
			resultsPanel.Controls.Clear();

			this.fitParameters = fitParameters;
			Control[] labels = new Control[fitParameters.Length];
			for(int i=0; i < fitParameters.Length; i++)
			{
				InteractiveFitParameter ip = fitParameters[i];
				RichTextLabel label = parameterLabels[ip.Id] as RichTextLabel;
				if(label == null)
				{
					label = new RichTextLabel();
					parameterLabels[ip.Id] = label;
					labels[i] = label;
				}
				else
				{
					labels[i] = label;
				}
				label.RTF = ip.Name.Rtf + ":";
			}

			resultsPanel.Controls.AddRange(labels);
			resultsPanel.ResumeLayout(true);
			// Resize the form so it fits the lines showing the results from the fit.
			System.Drawing.Size sz = ClientSize;
			// ResultsMargin includes the button row only while the extrapolate button is shown.
			sz.Height = resultsPanel.Bottom + ResultsMargin;
			ClientSize = sz;
			UpdateButtons();

		}

		internal void SetFitResults(InteractiveFitResults results)
		{
			
			for(int i=0; i < fitParameters.Length; i++) 
			{
				InteractiveFitParameter ip = fitParameters[i];
				RichTextLabel label = parameterLabels[ip.Id] as RichTextLabel;
				// Assumes each parameter has a label from SetFitParameters; a missing Id gives
				// null here.
				label.RTF = interactiveFitter.CreateParameterResult(results, ip, true, true);
			}
			UpdateButtons();
		}
	}
}
