using System.Collections;

using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	// The Nudger class contains the job queue and will start one job at a time.
	internal class Nudger
	{
		private BathSupervisorServer server;

		private ArrayList pendingSequences = new ArrayList();

		private TemperatureNudgeSequence[] activeSequences;
		
		private bool hasBaseTemperature;
		private double baseTemperature;
		private double[] relativeTemperatures;
		private int indexCurrentAction;

		internal Nudger(BathSupervisorServer server)
		{
			this.server = server;
		}

		internal void addNudgeSequence(TemperatureNudgeSequence sequence)
		{
			lock(this)
			{
				pendingSequences.Add(sequence);
			}
		}

		internal void removeNudgeSequence(TemperatureNudgeSequence sequence)
		{
			lock(this)
			{
				pendingSequences.Remove(sequence);
				// Removing the last active sequence clears the group, so the next poll takes the
				// next pending request.
				if(activeSequences != null)
				{
					activeSequences = ArrayUtilities.Remove(activeSequences,sequence);
					if(activeSequences.Length == 0)
					{
						activeSequences = null;
					}
				}
			}
		}

		/// <summary>
		/// Two sequences are equal only if they have the same number of actions and, at each index,
		/// the same wait and the same relative temperature. Values are compared exactly, with no
		/// tolerance.
		/// </summary>
		private bool areEqual(TemperatureNudgeSequence seq1, TemperatureNudgeSequence seq2)
		{
			int num = seq1.getNumActions();

			if(seq2.getNumActions() != num)
			{
				return false;
			}

			for(int i = 0; i < num; i++)
			{
				if(seq1.getApproximateWait(i) != seq2.getApproximateWait(i))
				{
					return false;
				}
				if(seq1.getRelativeTemperature(i) != seq2.getRelativeTemperature(i))
				{
					return false;
				}
			}
			return true;
		}

		private void pollNewSequence()
		{
			if(pendingSequences.Count == 0)
			{
				return;
			}

			TemperatureNudgeSequence thisSeq = (TemperatureNudgeSequence)pendingSequences[0];
			pendingSequences.RemoveAt(0);

			// now find all other equal sequences
			ArrayList otherSeqs = new ArrayList();
			otherSeqs.Add(thisSeq);

			// Walking backwards lets RemoveAt(i) drop matches without shifting the indexes still
			// to be visited. Every equal request joins thisSeq so all of them share one series of
			// bath steps.
			for(int i = pendingSequences.Count - 1; i >= 0; i--)
			{
				TemperatureNudgeSequence otherSeq = (TemperatureNudgeSequence)pendingSequences[i];
				if(areEqual(thisSeq,otherSeq))
				{
					pendingSequences.RemoveAt(i);
					otherSeqs.Add(otherSeq);
				}
			}
			activeSequences = (TemperatureNudgeSequence[])ArrayUtilities.toArray(otherSeqs,typeof(TemperatureNudgeSequence));
			relativeTemperatures = new double[thisSeq.getNumActions()];

			for(int i = 0; i < relativeTemperatures.Length; i++)
			{
				relativeTemperatures[i] = thisSeq.getRelativeTemperature(i);
			}
			// -1 means no step has been taken yet; the first pollStep raises it to 0.
			indexCurrentAction = -1; // start at -1 because it will increase by one immediately after.
			hasBaseTemperature = false;

		}
		internal void pollStep()
		{
			/**
			 * Pseudo:
			 * - find new pending sequences
			 * - if there is no active sequence, return
			 * - find all same active sequences and collect in other collection
			 * - if all other sequences have a waiter indicating that they are ready, continue
			 * - check indexCurrentAction, increase before using it
			 * - find out temperature
			 * 
			 * - calculate absolute temperature to reach, current with array indexing
			 * - start other sequences by giving them indexCurrentAction
			 * 
			 * - give temperature to Thermostat
			 **/ 
			
			lock(this)
			{
				// A new group only becomes active on this poll, and its first step waits for the
				// next call.
				if(activeSequences == null)
				{
					pollNewSequence();
					return;
				}

				// The group advances only when every sequence in it is ready. One sequence that is
				// not ready holds back all the others.
				for(int i = 0; i < activeSequences.Length; i++)
				{
					if(!activeSequences[i].shouldStartNextAction())
					{
						return;
					}
				}

				indexCurrentAction++;

				// The base is read once per group, at the first step. If the read fails, the index
				// has already moved on, so the next poll skips this step.
				if(!hasBaseTemperature)
				{
					try
					{
						baseTemperature = server.device.thermostatData.getRawFloat("persistentData.publicData.finalTemperature");
						hasBaseTemperature = true;
					}
					catch(GaltaVan.DataSets.DataSetException e)
					{
						Unexpected.exception(e);
						return;
					}
				}

				double relativeTemperature = 0;
				if(indexCurrentAction < relativeTemperatures.Length)
				{
					relativeTemperature = relativeTemperatures[indexCurrentAction];
				}

				// Steps are offsets from the bath target read at the first step, not from the
				// previous step. With a base of 25.0 and offsets {0.1, -0.1}, the targets are
				// 25.1, then 24.9, then 25.0 again at the end.
				double toSet = baseTemperature + relativeTemperature;

				// Once the index passes the last action, the relative temperature stays 0. The
				// bath is sent back to its base temperature, and the sequences are stopped.
				if(indexCurrentAction >= relativeTemperatures.Length)
				{
					// we are done!
					for(int i = 0; i < activeSequences.Length; i++)
					{
						activeSequences[i].stop();
					}
					activeSequences = null;
				}
				else
				{
					for(int i = 0; i < activeSequences.Length; i++)
					{
						activeSequences[i].actionStarted(indexCurrentAction);
					}
				}

				server.AbsoluteBathRegulator.setTargetTemperature(toSet,false,null);
			}
		}

	}

}
