/*
 * Defines a run-sequence action that starts dynamic calibration on its device interfaces, and the
 * executor that performs it. The action carries no settings and always validates without errors.
 * BeginPerformAction creates an ActiveAction. For each resolved interface, the ActiveAction raises
 * a shared pending counter, subscribes to the ended and failed events, and only then starts
 * calibration, so an event raised at once finds a handler and a nonzero count. Either event lowers
 * the counter and unsubscribes; the action is complete when the counter is back to zero.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.Util;

using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.RunSequence
{
	[Serializable]
	public class DynamicCalibrationAction : DeviceAction
	{
		internal DynamicCalibrationAction(
				SequenceItemId idAction,
				DeviceInterfaceOperand[] devInterfaceEntries,
				SequenceItemSettings defaultSettings
		)
			: base(idAction, devInterfaceEntries)
		{
		}

		private DynamicCalibrationAction(
				DynamicCalibrationAction other,
				bool createNewInstanceId
		)
			: base(other, createNewInstanceId)
		{
		}

		protected override SequenceItemSettings CreateSettings()
		{
			// no settings
			return null;
		}

		public override string RtfDescription
		{
			get
			{
				string devProvName = GetDeviceInterfacesName();
				// Doubled braces in the format string emit literal braces, so the device name sits
				// inside an RTF group opened by the \i control word.
				return String.Format("Perform dynamic calibration of {{\\i{0}}}", devProvName);
			}
		}

		public override ValidationErrors ValidateSettings(ISequenceOperandsProvider operandsProvider)
		{
			ValidationErrors veMain = new ValidationErrors();

			return veMain;
		}

		public override IRunSequenceItem Clone(bool createNewInstanceId)
		{
			return new DynamicCalibrationAction(this, createNewInstanceId);
		}
	}

	public class DynamicCalibrationActionExecutor : DeviceActionExecutor
	{
		internal DynamicCalibrationActionExecutor(DynamicCalibrationAction action,
				ISequenceOperandsProvider operandsProvider)
			: base(action, operandsProvider)
		{
		}

		/// <summary>
		/// Returns as soon as calibration has been started on each interface; completion is
		/// reported through the returned object's IsCompleted rather than by blocking here.
		/// </summary>
		public override IActiveAction BeginPerformAction()
		{
			DeviceInterface[] resolvedInterfaces = GetDeviceInterfaces();

			// create the execution
			ActiveAction aa = new ActiveAction(Identifier, resolvedInterfaces);

			// kick it off (no-throw)
			aa.Execute();

			return aa;
		}

		private class ActiveAction : IActiveAction
		{
			private SequenceItemId m_actionId;
			private DeviceInterface[] m_resolvedInterfaces;
			private int m_numPendingDone;
			private readonly object m_miniSyncRoot = new object();

			internal ActiveAction(SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
			{
				m_actionId = actionId;
				m_resolvedInterfaces = resolvedInterfaces;
			}

			internal void Execute()
			{
				foreach (DeviceInterface di in m_resolvedInterfaces) {
					// The cast throws InvalidCastException for an interface that does not
					// implement IDefineDynamicCorrectionInterface, and earlier interfaces in the
					// loop have then already been started.
					IDefineDynamicCorrectionInterface ddci = (IDefineDynamicCorrectionInterface)di;

					// increment pending counter
					lock (m_miniSyncRoot) {
						++m_numPendingDone;
					}

					// add subscription
					ddci.DynamicCalibrationEnded.Add(ddci_DynamicCalibrationEnded);
					ddci.DynamicCalibrationFailed.Add(ddci_DynamicCalibrationFailed);

					// kick it off
					ddci.StartDynamicCalibration();
				}
			}

			private void KillSubscription(IDefineDynamicCorrectionInterface ddci)
			{
				// del subscription
				ddci.DynamicCalibrationEnded.Remove(ddci_DynamicCalibrationEnded);
				ddci.DynamicCalibrationFailed.Remove(ddci_DynamicCalibrationFailed);
			}

			void ddci_DynamicCalibrationEnded(object sender, AbsTimeEventArgs e)
			{
				// decrement pending counter
				lock (m_miniSyncRoot) {
					--m_numPendingDone;
				}

				// kill subscription
				KillSubscription((IDefineDynamicCorrectionInterface)sender);
			}

			void ddci_DynamicCalibrationFailed(object sender, AbsTimeEventArgs e)
			{
				// decrement pending counter
				lock (m_miniSyncRoot) {
					--m_numPendingDone;
				}

				// kill subscription
				KillSubscription((IDefineDynamicCorrectionInterface)sender);
			}

			public bool IsCompleted
			{
				get
				{
					// With no resolved interfaces the counter starts and stays at zero, so the
					// action reports completion immediately.
					return (m_numPendingDone == 0);
				}
			}

			public TimeSpan? EstimatedTimeLeft
			{
				get
				{
					// Takes the largest non-null estimate, e.g. 30 s and 45 s give 45 s. Null
					// estimates are skipped, and null is returned when no interface has one.
					TimeSpan? timeMax = null;

					foreach (DeviceInterface di in m_resolvedInterfaces) {
						IDefineDynamicCorrectionInterface ddci = (IDefineDynamicCorrectionInterface)di;

						TimeSpan? ts = ddci.DynamicCalibrationEstimatedTimeLeft;
						if (ts != null) {
							if (timeMax == null || ts > timeMax.Value) {
								timeMax = ts;
							}
						}
					}

					return timeMax;
				}
			}

			public string Status
			{
				get
				{
					return null;
				}
			}
		}
	}
}
