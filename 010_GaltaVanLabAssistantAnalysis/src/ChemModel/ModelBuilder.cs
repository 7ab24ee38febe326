using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Optimizer;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis.ChemModel
	{
	/// <summary>
	/// Class to build a model.
	/// </summary>
	public class ModelBuilder
		{
		/// <summary>
		/// Reactions accumulate here across addReaction calls, and getModel returns this same
		/// instance, so reactions added later still show up in it.
		/// </summary>
		Model model = new Model();
		/// <summary>
		/// Keyed by Molecule, so equal molecules share one Substance across all reactions.
		/// </summary>
		System.Collections.Hashtable substanceHashtable = new System.Collections.Hashtable();
		/// <summary>
		/// Keyed by VariableCount, so every use of the same variable count shares one adjustable
		/// parameter.
		/// </summary>
		System.Collections.Hashtable parameterHashtable = new System.Collections.Hashtable();
		
		/// <summary>
		/// Creates the model builder.
		/// </summary>
		public ModelBuilder()
			{
			}
		
		/// <summary>
		/// Gets the parameter that represents the given count,
		/// creating a new one as required.
		/// </summary>
		public SettableParameter getCountParameter(VariableCount count)
			{
			SettableParameter param = (SettableParameter) parameterHashtable[count];
			// A missing key reads as null from a Hashtable, which is the signal to create and
			// cache a new parameter.
			if(param == null)
				{
				param = new SettableParameter();
				parameterHashtable[count] = param;
				}
			
			return param;
			}
		
		/// <summary>
		/// Converts a molecule to a substance, creating a new one if required.
		/// </summary>
		public Substance convertMolecule(Molecule molecule)
			{
			Substance sub = (Substance) substanceHashtable[molecule];
			// Only the first sight of a molecule builds its text name; later lookups reuse that
			// Substance.
			if(sub == null)
				{
				String str = ReactionText.createMoleculeText(molecule, true);
				sub = new Substance(str);
				substanceHashtable[molecule] = sub;
				}
			return sub;
			}
		
		/// <summary>
		/// Converts a reactant count to a Parameter.
		/// </summary>
		private Parameter convertCount(Count count)
			{
			Parameter param;
			// Integer counts become fixed constants, while variable counts map to shared settable
			// parameters.
			if(count is IntegerCount)
				{
				param = new NumericConstant(((IntegerCount) count).intValue());
				}
			else if(count is VariableCount)
				{
				param = getCountParameter((VariableCount) count);
				}
			else
				{
				// Any other Count subtype is rejected rather than silently ignored.
				throw new ArgumentException("Unknown Count type");
				}
			return param;
			}
		
		/// <summary>
		/// Converts a CountedMolecule to a ReactionComponent
		/// </summary>
		private ReactionComponent convertCountedMolecule(CountedMolecule countedMolecule)
			{
			Parameter count = convertCount(countedMolecule.count);
			Substance sub = convertMolecule(countedMolecule.molecule);
			ReactionComponent comp = new ReactionComponent(count, sub);
			return comp;
			}
		
		/// <summary>
		/// Converts a CountedMolecule array to a ReactionComponent array.
		/// </summary>
		private ReactionComponent[] convertCountedMolecules(CountedMolecule[] countedMolecules)
			{
			ReactionComponent[] comps = new ReactionComponent[countedMolecules.Length];
			for (int i = 0; i < comps.Length; i++)
				{
				comps[i] = convertCountedMolecule(countedMolecules[i]);
				}
			return comps;
			}
		
		/// <summary>
		/// Converts a molecularreaction into a Reaction.
		/// </summary>
		private Reaction convertReaction(MolecularReaction molecularReaction, 
			Parameter bindingConstant)
			{
			ReactionComponent[] left = convertCountedMolecules(molecularReaction.left);
			ReactionComponent[] right = convertCountedMolecules(molecularReaction.right);
			Reaction reaction = new Reaction(left, right ,bindingConstant);
			return reaction;
			}
		
		/// <summary>
		/// Addes a reaction to the model, returning the parameter to set the binding
		/// constant.
		/// </summary>
		public ParameterSetter addReaction(MolecularReaction molecularReaction)
			{
			// Each reaction gets a fresh binding constant, never shared even when two reactions
			// are identical.
			SettableParameter bc = new SettableParameter();
			Reaction reaction = convertReaction(molecularReaction, bc);
			// Grows the array by one per call, so adding n reactions copies O(n²) elements
			// overall.
			model.reactions = ArrayUtilities.Add(model.reactions, reaction);
			return bc;
			}
		
		/// <summary>
		/// Returns the model.
		/// </summary>
		public Model getModel()
			{
			return model;
			}
		}
	}
