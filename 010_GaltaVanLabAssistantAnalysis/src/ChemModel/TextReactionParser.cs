/*
 * Turns reaction text such as "2H2 + O2 -> 2H2O" into a MolecularReaction holding the left side, a
 * direction code and the right side. parse descends through parseMolecularReaction,
 * parseCountedMolecules, parseCountedMolecule, parseMolecule and parseCountedAtom, reading one
 * character at a time with peekChar and readChar. Atoms and molecules are interned in tables that
 * persist across parse calls, so a formula parsed twice yields the same Molecule instance, and
 * getMolecules returns every distinct molecule seen so far. The scratch buffers and arrays are
 * instance fields that all calls share.
 */
using System;
using System.Text;
using System.Collections;

namespace GaltaVan.LabAssistant.Analysis.ChemModel {
	
	public class TextReactionParser {
		private SortedList atomSortedList = new SortedList();
		/// <summary>
		/// Shared by parseCount and parseCharge, each of which clears it before reading digits.
		/// </summary>
		private StringBuilder tmpCountStrBuff = new StringBuilder();
		/// <summary>
		/// One VariableCount per parse call: every '#' or 'n' count in one reaction string returns
		/// this same object, and parse resets it to null.
		/// </summary>
		private Count currentVariableCount;
		private StringBuilder tmpAtomStrBuff = new StringBuilder();
		/// <summary>
		/// Maps a chemical symbol to its Atom, so each symbol has exactly one Atom object for the
		/// parser's lifetime and atoms can be compared by reference.
		/// </summary>
		private Hashtable atomHashtable = new Hashtable();
		/// <summary>
		/// Hashtable key giving molecules structural equality, so parseMolecule can reuse an
		/// existing Molecule for the same formula.
		/// </summary>
		private class MoleculeWrapper {
			private Molecule molecule;
			
			internal MoleculeWrapper(Molecule molecule) {
				this.molecule = molecule;
			}
			
			/// <summary>
			/// Equal only with the same atom count, charge and virtual flag, and the same atoms in
			/// the same order ("HO" and "OH" differ); integer counts compare by value, other counts
			/// by reference, so 'n' counts match only within one parse call.
			/// </summary>
			public override bool Equals(Object _object) {
				if(!(_object is MoleculeWrapper)) {
					return false;
				}
				MoleculeWrapper _molecule = (MoleculeWrapper)_object;
				Molecule m2 = _molecule.molecule;
				if(molecule.countedAtoms.Length != m2.countedAtoms.Length
				   || molecule.charge != m2.charge
				   || molecule.isVirtual != m2.isVirtual
				   ) {
					return false;
				}
				for(int i = 0; i < molecule.countedAtoms.Length; ++i) {
					CountedAtom ca1 = molecule.countedAtoms[i];
					CountedAtom ca2 = m2.countedAtoms[i];
					if(ca1.atom != ca2.atom) {
						return false;
					}
					Count c1 = ca1.count;
					Count c2 = ca2.count;
					if(c1 is IntegerCount) {
						if(!(c2 is IntegerCount)) {
							return false;
						}
						if(((IntegerCount)c1).intValue() != ((IntegerCount)c2).intValue()) {
							return false;
						}
					} else {
						if(c1 != c2) {
							return false;
						}
					}
				}
				return true;
			}
			
			/// <summary>
			/// Sums atom hashes and integer counts, ignoring charge and the virtual flag; equal
			/// molecules always get equal hashes, and "Fe^2+" and "Fe^3+" collide but Equals then
			/// tells them apart.
			/// </summary>
			public override int GetHashCode() {
				int hashCode = 0;
				CountedAtom[] countedAtoms = molecule.countedAtoms;
				for (int j = 0; j < countedAtoms.Length; ++j)
				{
					CountedAtom ca = countedAtoms[j];
					hashCode += ca.atom.GetHashCode();
					Count c = ca.count;
					if (c is IntegerCount)
					{
						hashCode += (c as IntegerCount).intValue();
					}
				}
				return hashCode;
			}
		};
		/// <summary>
		/// MoleculeWrapper key to the first Molecule parsed with that structure.
		/// </summary>
		private Hashtable moleculeHashtable = new Hashtable();
		private CountedAtom[] tmpCountedAtoms = new CountedAtom[0];
		private CountedMolecule[] tmpCountedMolecules = new CountedMolecule[0];
		
		public TextReactionParser() {
		}
		
		public IEnumerator enumerateMolecules() {
			return moleculeHashtable.Values.GetEnumerator();
		}
		
		/// <summary>
		/// Takes the count first and advances the enumerator that many times; the order is the
		/// hashtable's, not the parse order.
		/// </summary>
		public Molecule[] getMolecules() {
			int count = moleculeHashtable.Count;
			Molecule[] molecules = new Molecule[count];
			IEnumerator enu = enumerateMolecules();
			for(int i = 0; i < count; ++i) {
				enu.MoveNext();
				molecules[i] = (Molecule) enu.Current;
			}
			return molecules;
		}
		
		private bool isCapital(char ch) {
			return ch >= 'A' && ch <= 'Z';
		}
		
		private bool isLowercase(char ch) {
			return ch >= 'a' && ch <= 'z';
		}
		
		private bool isDigit(char ch) {
			return ch >= '0' && ch <= '9';
		}
		
		/// <summary>
		/// Reads one capital letter followed by any lowercase letters, so "Cl" is one atom and "CO"
		/// is C then O; a non-capital first character throws ParseFailedException.
		/// </summary>
		private Atom parseAtom(
			GaltaVan.Util.Parser.SourceInput input
		)
		{
			tmpAtomStrBuff.Length = 0;	// clear
			char c = input.readChar();
			if(!isCapital(c)) {
				throw new GaltaVan.Util.Parser.ParseFailedException("Atom expected");
			}
			tmpAtomStrBuff.Append(c);
			while(true) {
				c = input.peekChar();
				if(!isLowercase(c)) {
					break;
				}
				c = input.readChar();
				tmpAtomStrBuff.Append(c);
			}
			String chem_symbol = tmpAtomStrBuff.ToString();
			// Reuses the interned Atom for this symbol, creating and storing it on first sight.
			Atom atom = (Atom) atomHashtable[chem_symbol];
			if(atom == null) {
				atom = new Atom(chem_symbol);
				atomHashtable[chem_symbol] = atom;
			}
			return atom;
		}
		
		
		private bool isVariableCount(char ch) {
			return ch == '#' || ch == 'n';
		}
		
		
		/// <summary>
		/// '#' or 'n' gives the shared variable count; a digit run such as "12" gives
		/// IntegerCount(12); anything else gives IntegerCount(1) without consuming input. A digit
		/// run beyond Int32 range makes Int32.Parse throw OverflowException.
		/// </summary>
		private Count parseCount(
			GaltaVan.Util.Parser.SourceInput input
		)
		{
			char c = input.peekChar();
			if(isVariableCount(c)) {
				input.readChar();
				if(currentVariableCount == null) {
					currentVariableCount = new VariableCount();
				}
				return currentVariableCount;
			} else if(isDigit(c)) {
				tmpCountStrBuff.Length = 0;
				do {
					tmpCountStrBuff.Append(input.readChar());
					c = input.peekChar();
				} while(isDigit(c));
				int value;
				value = Int32.Parse(tmpCountStrBuff.ToString());
				return new IntegerCount(value);
			} else {
				return new IntegerCount(1);
			}
		}
		
		
		private CountedAtom parseCountedAtom(
			GaltaVan.Util.Parser.SourceInput input
		)
		{
			Atom atom = parseAtom(input);
			Count count = parseCount(input);
			return new CountedAtom(count, atom);
		}
		
		/// <summary>
		/// Reads optional digits then an optional sign: "2-" gives -2, "+" gives 1, "-" gives -1,
		/// and no digits and no sign gives 1. The sign is consumed here, so in "Fe^+ + e" only the
		/// second '+' separates molecules.
		/// </summary>
		private int parseCharge(
			GaltaVan.Util.Parser.SourceInput input
		)
		{
			tmpCountStrBuff.Length = 0; // clear
			int value = 1;
			char c = input.peekChar();
			while(isDigit(c)) {
				tmpCountStrBuff.Append(input.readChar());
				c = input.peekChar();
			}
			if(tmpCountStrBuff.Length > 0) {
				value = Int32.Parse(tmpCountStrBuff.ToString());
			}
			c = input.peekChar();
			if(c == '+' || c == '-') {
				c = input.readChar();
				if(c == '-') {
					value = -value;
				}
			}
			return value;
		}
		
		/// <summary>
		/// Reads counted atoms while the next character is a capital, then an optional '^' charge,
		/// then an optional '*' virtual marker, in that order.
		/// </summary>
		private Molecule parseMolecule(
			GaltaVan.Util.Parser.SourceInput input
		)
		{
			Molecule molecule = new Molecule();
			int atomCount = 0;
			while(true) {
				// Grows the shared scratch array when full; it is reused by later molecules.
				if(atomCount >= tmpCountedAtoms.Length) {
					tmpCountedAtoms = GaltaVan.Util.MemUtilities.realloc(tmpCountedAtoms);
				}
				tmpCountedAtoms[atomCount++] = parseCountedAtom(input);
				char c = input.peekChar();
				if(!isCapital(c)) {
					break;
				}
			}
			
			molecule.countedAtoms = GaltaVan.Util.MemUtilities.realloc(tmpCountedAtoms, atomCount);
			
			char chr = input.peekChar();
			if(chr == '^') {
				input.readChar();
				molecule.charge = parseCharge(input);
			}
			
			chr = input.peekChar();
			if(chr == '*') {
				input.readChar();
				molecule.isVirtual = true;
			}
			
			// If an equal molecule is already stored, the freshly built one is dropped and the
			// stored instance returned.
			MoleculeWrapper wrapper = new MoleculeWrapper(molecule);
			Molecule oldMolecule = (Molecule)(moleculeHashtable[wrapper]);
			if(oldMolecule == null) {
				moleculeHashtable[wrapper] = molecule;
			} else {
				molecule = oldMolecule;
			}
			return molecule;
		}
		
		/// <summary>
		/// A leading coefficient comes first, so "2H2O" gives count 2 and molecule H2O; with no
		/// digits the count is 1.
		/// </summary>
		private CountedMolecule parseCountedMolecule(
			GaltaVan.Util.Parser.SourceInput input
		)
		{
			Count count = parseCount(input);
			Molecule molecule = parseMolecule(input);
			return new CountedMolecule(count, molecule);
		}
		
		/// <summary>
		/// Skips spaces and tabs only.
		/// </summary>
		private void skipWhitespace(
			GaltaVan.Util.Parser.SourceInput input
		)
		{
			while(true) {
				char c = input.peekChar();
				if(c != ' ' && c != '\t') {
					break;
				}
				try {
					input.readChar();
				} catch(GaltaVan.Util.Parser.ParseFailedException) {
				}
			}
		}
		
		/// <summary>
		/// Reads molecules separated by '+', skipping whitespace around each, and stops at the
		/// first other character, leaving the direction arrow unread.
		/// </summary>
		private CountedMolecule[] parseCountedMolecules(
			GaltaVan.Util.Parser.SourceInput input
		)
		{
			int moleculeCount = 0;
			while(true) {
				if(moleculeCount >= tmpCountedMolecules.Length) {
					tmpCountedMolecules = GaltaVan.Util.MemUtilities.realloc(tmpCountedMolecules);
				}
				skipWhitespace(input);
				tmpCountedMolecules[moleculeCount++] = parseCountedMolecule(input);
				skipWhitespace(input);
				char c = input.peekChar();
				if(c != '+') {
					break;
				}
				input.readChar();
			}
			
			return GaltaVan.Util.MemUtilities.realloc(tmpCountedMolecules, moleculeCount);
		}
		
		private void expect(
			char ch, 
			GaltaVan.Util.Parser.SourceInput input
		)
		{
			char c = input.readChar();
			if(c != ch) {
				throw new GaltaVan.Util.Parser.ParseFailedException("'" + ch + "' expected");
			}
		}

		/// <summary>
		/// Maps the arrow to a code: "&lt;" or "&lt;-" gives 1, "&lt;-&gt;" gives 3, "-&gt;" or
		/// "&gt;" gives 2, and a lone "-" gives 3; any other character throws ParseFailedException.
		/// </summary>
		private int parseDirection(
			GaltaVan.Util.Parser.SourceInput input
		)
		{
			skipWhitespace(input);
			char c = input.readChar();
			if(c == '<') {
				c = input.peekChar();
				if(c == '-') {
					input.readChar();
					c = input.peekChar();
					if(c == '>') {
						input.readChar();
						return 3;
					}
				}
				return 1;
			} else if(c == '-') {
				c = input.peekChar();
				if(c == '>') {
					input.readChar();
					return 2;
				} else {
					return 3;
				}
			} else if(c == '>') {
				return 2;
			} else {
				throw new GaltaVan.Util.Parser.ParseFailedException("Reaction direction expected");
			}
		}
		
		private MolecularReaction parseMolecularReaction(
			GaltaVan.Util.Parser.SourceInput input
		)
		{
			CountedMolecule[] left = parseCountedMolecules(input);
			int direction = parseDirection(input);
			CountedMolecule[] right = parseCountedMolecules(input);
			MolecularReaction r = new MolecularReaction();
			r.left = left;
			r.right = right;
			r.reactionDirection = direction;
			return r;
		}
		
		/// <summary>
		/// Clearing the variable count confines 'n' sharing to this string, while the atom and
		/// molecule tables keep growing across calls.
		/// </summary>
		public MolecularReaction parse(String reactionString) {
			currentVariableCount = null;
			return parseMolecularReaction(new GaltaVan.Util.Parser.StringSourceInput(reactionString));
		}
		
		/// <summary>
		/// After both parses the molecule table holds four entries, M, L, ML and ML2, because ML
		/// and L in the second string resolve to the instances from the first.
		/// </summary>
		public static void main(String[] args) {
			try {
				TextReactionParser p = new TextReactionParser();
				
				p.parse("M + L - ML");
				p.parse("ML + L - ML2");
				for(IEnumerator enu = p.enumerateMolecules(); enu.MoveNext();) {
					Molecule m = (Molecule) enu.Current;
				}
				Console.WriteLine("Bleh");
			} catch(GaltaVan.Util.Parser.ParseFailedException ex) {
				GaltaVan.Util.Unexpected.exception(ex);
			}
		}
	}
}
