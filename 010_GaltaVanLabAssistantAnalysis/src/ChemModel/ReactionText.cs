/*
 * Turns molecules and reactions into two notations: RTF with subscript counts, superscript charge
 * and a bullet for virtual states, and plain text using '#', '^' and '*' markers. The per-molecule
 * appenders write into a caller's StringBuilder. The reaction builders call them for each side,
 * putting a coefficient before each molecule and '+' between molecules. The tabbed RTF reaction
 * variant measures the operator glyph once per font size and keeps the width in static fields. It
 * derives three tab stops from that width so the operator sits centered on a given position.
 */
using System;
using System.Text;
using System.Drawing;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.ChemModel {
	public class ReactionText {
        /// <summary>
        /// Font size behind the cached symbolWidth; it starts at 0, so the first call with a
        /// nonzero size triggers a measurement.
        /// </summary>
        static float lastFontSize = 0;
        /// <summary>
        /// Operator glyph width in twips, shared by all calls until a different font size arrives.
        /// </summary>
        static int symbolWidth;
		/// <summary>
		/// For each atom, appends the name, then a subscript group only for integer counts above 1
		/// (counts of 1, 0 or less print nothing), or 'n' for a variable count. Example: H×2 and
		/// O×1 with charge -1 give H{\sub 2}O{\super -}.
		/// </summary>
		public static void appendMoleculeRTF(Molecule molecule, StringBuilder rtf) {
			//form subscript text for atoms and integer counts
			//form superscript text for charge
			//form virtual state indicator - bullet (virtual state atom)
			for (int i=0;i<molecule.countedAtoms.Length;i++) {
				CountedAtom countedAtom = molecule.countedAtoms[i];
				rtf.Append(countedAtom.atom.name);
				if (countedAtom.count is IntegerCount) {
					IntegerCount integerCount = (IntegerCount) countedAtom.count;
					if(integerCount.intValue() > 1) {
						rtf.Append("{\\sub ");
						rtf.Append(integerCount.intValue());
						rtf.Append("}");
					}
				} else if (countedAtom.count is VariableCount) {
					rtf.Append("{\\sub n}");
				}
			}
			// Tracks whether a superscript group is open, so the charge and the virtual bullet
			// share one group and a single closing brace.
			bool superscript = false;
			if (molecule.charge != 0) {
				superscript = true;
				rtf.Append("{\\super ");
				double charge = Math.Abs(molecule.charge);
				// A magnitude of 1 is implied, so charge 2 gives '2+' but charge -1 gives just
				// '-'.
				if (charge != 1) rtf.Append(charge);
				if (molecule.charge < 0) {
					rtf.Append("-");
				} else {
					rtf.Append("+");
				}
			}
			if (molecule.isVirtual) {
				if (!superscript) {
					superscript = true;
					// No trailing space is needed here because the following \bullet control word
					// starts with a backslash.
					rtf.Append("{\\super");
				}
				rtf.Append("\\bullet ");
			}
			if(superscript) rtf.Append("}");

		}

		public static string createMoleculeRTF(Molecule molecule) {
            StringBuilder rtf = new StringBuilder();
            appendMoleculeRTF(molecule, rtf);
            return rtf.ToString();
		}

		/// <summary>
		/// Same walk as the RTF version, in plain text: counts above 1 follow the name, '#' marks a
		/// variable count, '^' introduces the charge and '*' marks a virtual molecule. Example:
		/// sulfate with charge -2 becomes SO4^2-.
		/// </summary>
		public static void appendMoleculeText(Molecule molecule, StringBuilder text) {
			for (int i=0;i<molecule.countedAtoms.Length;i++) {
				CountedAtom countedAtom = molecule.countedAtoms[i];
				text.Append(countedAtom.atom.name);
				if (countedAtom.count is IntegerCount) {
					IntegerCount integerCount = (IntegerCount) countedAtom.count;
					if(integerCount.intValue() > 1) {
						text.Append(integerCount.intValue());
					}
				} else if (countedAtom.count is VariableCount) {
					text.Append('#');
				}
			}
			if (molecule.charge != 0) {
				text.Append('^');
				double charge = Math.Abs(molecule.charge);
				if (charge != 1) text.Append(charge);
				if (molecule.charge < 0) {
					text.Append("-");
				} else {
					text.Append("+");
				}
			}
            if (molecule.isVirtual) text.Append('*');
		}

        public static string createMoleculeText(Molecule molecule, bool useNForVariable) {
            StringBuilder sb = new StringBuilder();
            appendMoleculeText(molecule, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Writes one side of a reaction: a coefficient before each molecule ('n' for a variable
        /// count, otherwise the integer unless it is 1) and ' + ' between molecules. Any count that
        /// is not a VariableCount is cast to IntegerCount, so another Count type throws
        /// InvalidCastException.
        /// </summary>
        private static void appendRTFMolecules(CountedMolecule[] molecules, StringBuilder rtf) {
            for (int i = 0; i < molecules.Length; i++) {
                Count count = molecules[i].count;
                Molecule molecule = molecules[i].molecule;
                if (count is VariableCount) {
                    rtf.Append('n');
                }
                else {
                    int intCount = ((IntegerCount)count).intValue();
                    if (intCount != 1) rtf.Append(intCount);
                }
                appendMoleculeRTF(molecule, rtf);
                if (i + 1 < molecules.Length) rtf.Append(" + ");
            }
        }

        /// <summary>
        /// Creates the reaction RTF by centering equal sign at the specified location,
		/// and separates molecules on left and right of the equal sign with tab stops
        /// </summary>
        /// <param name="fontSize">Size of font, used for alignmement of operator in relation to molecules.</param>
        /// <param name="additionalTabs">Additional RTF tab definitions appended after the computed tab stops.</param>
        public static string createReactionRTF(MolecularReaction reaction, int centerPos, float fontSize, string additionalTabs) {
            // Re-measures only when the font size changes; the width is measured in inches on a
            // screen Graphics obtained from a zero window handle, then turned into whole twips
            // through DoubleUtilities.Ceiling.
            if (fontSize != lastFontSize) {
                IntPtr h = IntPtr.Zero;
                Graphics g = Graphics.FromHwnd(h);
                g.PageUnit = GraphicsUnit.Inch;
                Font font = new Font("Symbol", fontSize, GraphicsUnit.Point);
                SizeF size = g.MeasureString("«", font);
                float width = size.Width;
                g.Dispose();
                symbolWidth = DoubleUtilities.Ceiling(width * 1440); //1440 twips per inch
                lastFontSize = fontSize;
            }
            StringBuilder rtf = new StringBuilder();
            // Worked example: symbolWidth 240 and centerPos 3000 give tabChar 60 and tabCenter
            // 2880. That yields stops at 2820 (right aligned, where the left side ends), 2880
            // (operator start, so its middle lands on 3000) and 3180 (where the right side
            // starts).
            int tabChar = symbolWidth / 4;
            //tab center=middle point of an operator char
            //align stops
            int tabCenter = centerPos - symbolWidth / 2;
            rtf.Append("\\tqr\\tx" + (tabCenter-tabChar) +  "\\tx" + tabCenter + "\\tx" + (tabCenter+symbolWidth+tabChar) + " ");
            if (additionalTabs != null) rtf.Append(additionalTabs);

            // The tab sequence is written even for a null reaction, so the operator still lands on
            // the center stop with empty sides.
            rtf.Append("\\tab ");
            if(reaction != null)
                appendRTFMolecules(reaction.left, rtf);
            rtf.Append("\\tab {\\f1 «}\\tab ");
            if (reaction != null)
                appendRTFMolecules(reaction.right, rtf);

            return rtf.ToString();
        }

        /// <summary>
        /// Untabbed variant: spaces surround the operator instead of tab stops, and a null reaction
        /// yields only the operator.
        /// </summary>
        public static string createReactionRTF(MolecularReaction reaction) {
            StringBuilder rtf = new StringBuilder();
            if(reaction != null)
                appendRTFMolecules(reaction.left, rtf);
            rtf.Append(" {\\f1 «} ");
            if (reaction != null)
                appendRTFMolecules(reaction.right, rtf);
            return rtf.ToString();
        }

        /// <summary>
        /// Text counterpart of appendRTFMolecules: '#' marks a variable coefficient, and
        /// separateMolecules chooses ' + ' or '+'. The same cast rule applies to other count types.
        /// </summary>
        private static void appendTextMolecules(CountedMolecule[] molecules, StringBuilder buff, bool separateMolecules) {
            for (int i = 0; i < molecules.Length; i++) {
                Count count = molecules[i].count;
                Molecule molecule = molecules[i].molecule;
                if (count is VariableCount) {
                    buff.Append('#');
                }
                else {
                    int intCount = ((IntegerCount)count).intValue();
                    if (intCount != 1) buff.Append(intCount);
                }
                appendMoleculeText(molecule, buff);
                if (i + 1 < molecules.Length) {
                    if(separateMolecules)
                        buff.Append(" + "); 
                    else buff.Append("+");
                }
            }
        }

        /// <summary>
        /// A null reaction gives an empty string. Example with 2 H2 + O2 on the left and 2 H2O on
        /// the right: '2H2 + O2 - 2H2O' when separated, '2H2+O2-2H2O' otherwise.
        /// </summary>
        public static string createReactionText(MolecularReaction reaction, bool separateMolecules) {
			if (reaction == null) return "";
            StringBuilder b = new StringBuilder();
            appendTextMolecules(reaction.left, b, separateMolecules);
            if(separateMolecules)
                b.Append(" - ");
            else
                b.Append("-");
            appendTextMolecules(reaction.right, b, separateMolecules);
            return b.ToString();
        }
	}
}
