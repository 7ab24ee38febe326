/*
 * Encodes a packee sequence of lines as an ordered list of pieces that either copy a run of lines
 * from a current sequence or carry lines inline. The current lines are indexed once into a trie of
 * their suffixes that is split lazily and keyed by whole line objects. For each packee position,
 * the longest run found in that trie is looked up, and a greedy pass weighs copying that run
 * against inlining it, using a size estimator and two overheads from the caller. Reading past the
 * end of either sequence yields one shared end-of-file sentinel, which also serves as a trie key.
 * Concatenating the returned sets in order yields the packee lines, with copied sets given by
 * index into the current lines.
 */
using System;
using System.Collections;

namespace GaltaVan.LabAssistant.Util {
	public class DeltaPacker {
		/// <summary>
		/// Lines are compared with Equals and used as Hashtable keys, so line objects need
		/// consistent Equals and GetHashCode; the trie over currentText is rebuilt on every call.
		/// </summary>
		public static PackedLineSet[] PackDelta(object[] currentText, object[] packeeText, ILineSizeEstimator sizeEstimator, int copyPasteOverhead, int inlineOverhead) {
			SourceSection currentSource =CreateSourceSection(currentText);
			SourceSection packeeSource =CreateSourceSection(packeeText);

			Matcher matcher =new Matcher(currentSource, packeeSource);
			return matcher.Pack(sizeEstimator, copyPasteOverhead, inlineOverhead);
		}

		/// <summary>
		/// Uses Matcher.Pack's defaults, which price every line at zero, inlining overhead at 1000
		/// and copying at nothing.
		/// </summary>
		public static PackedLineSet[] PackDelta(object[] currentText, object[] packeeText) {
			SourceSection currentSource =CreateSourceSection(currentText);
			SourceSection packeeSource =CreateSourceSection(packeeText);

			Matcher matcher =new Matcher(currentSource, packeeSource);
			return matcher.Pack();
		}

		public static void TestTest() {
			SourceSection master =FromText("Hej\nHopp\nHej\nHej\nHopp\nTjoho");

			SourceSection packee =FromText("Hopp\nHej\nHej\nTjoho\nHej\nHej\nBeh\nHej");

			StringSizeEstimator sizeEstimator =new StringSizeEstimator();

			Matcher matcher =new Matcher(master, packee);

			matcher.Pack(sizeEstimator, 0, 9);


			System.Console.WriteLine("jadshf");
		}
 
		/// <summary>
		/// Measures a line as its character count; a line that is not a string makes the cast
		/// throw.
		/// </summary>
		class StringSizeEstimator : ILineSizeEstimator {
			public int EstimateSize(object line) {
				string strLine =(string) line;
				return strLine.Length;
			}
		}

		/// <summary>
		/// One shared instance: EndOfFileObject overrides neither Equals nor GetHashCode, so as a
		/// Hashtable key it matches only itself and never equals a real line.
		/// </summary>
		static object ObjEndOfFile =new EndOfFileObject();

		/// <summary>
		/// Splits on the newline character only, so a carriage return stays on the line; a trailing
		/// newline adds no empty last line, two newlines in a row give an empty line between them,
		/// and an empty string gives no lines.
		/// </summary>
		static string[] RetrieveLines(string text) {
			ArrayList lines =new ArrayList();
			int indexCurrent =0;
			while (indexCurrent<text.Length) {
				int indexEndLine =text.IndexOf('\n', indexCurrent);
				if (indexEndLine<0) {
					lines.Add(text.Substring(indexCurrent));
					break;
				}
				else {
					string line =text.Substring(indexCurrent, indexEndLine-indexCurrent);
					lines.Add(line);
					indexCurrent =indexEndLine+1;
				}

			}

			return (string[]) lines.ToArray(typeof(string));
		}

		static SourceSection FromText(string text) {
			string[] lines =RetrieveLines(text);

			Source source =new Source(lines);
			Section section =new Section(0, lines.Length);
			return new SourceSection(source, section);
		}

		static SourceSection CreateSourceSection(object[] lines) {
			Source source =new Source(lines);
			Section section =new Section(0, lines.Length);
			return new SourceSection(source, section);
		}

		/// <summary>
		/// Provides a mechanism to estimate the size of a line.
		/// </summary>
		public interface ILineSizeEstimator {
			/// <summary>
			/// Estimates the size of the given line.
			/// </summary>
			/// <param name="line">The line to test.</param>
			/// <returns>The estimated size in characters.</returns>
			int EstimateSize(object line);
		}

		class Source {
			object[] lines;

			internal Source(object[] lines) {
				this.lines =lines;
			}

			internal object[] Lines {
				get {return lines;}
			}

			/// <summary>
			/// An index at or past the end returns the sentinel rather than throwing, which lets
			/// the trie walks read one line beyond the data.
			/// </summary>
			internal object GetLine(int indexLine) {
				if (indexLine>=lines.Length)
					return ObjEndOfFile;
				return lines[indexLine];

			}
		}

		class Section {
			int start;
			int numLines;

			internal Section(int start, int numLines) {
				this.start =start;
				this.numLines =numLines;
			}

			internal int Start {
				get {return start;}
			}

			internal int NumLines {
				get {return numLines;}
			}

			internal int IndexFirstLine {
				get {return start;}
			}

			/// <summary>
			/// With zero lines this is Start-1.
			/// </summary>
			internal int IndexLastLine {
				get {return start+numLines-1;}
			}
		}

		class SourceSection {
			Source source;
			Section section;

			internal SourceSection(Source source, Section section) {
				this.source =source;
				this.section =section;
			}

			internal Source Source {
				get {return source;}
			}

			internal Section Section {
				get {return section;}
			}

			/// <summary>
			/// The index is relative to the section start; past NumLines the sentinel is returned
			/// even if the underlying source has more lines.
			/// </summary>
			internal object GetRelativeLine(int indexRelativeLine) {
				if (indexRelativeLine >= section.NumLines)
					return ObjEndOfFile;
				return this.Source.GetLine(this.Section.IndexFirstLine+indexRelativeLine);
			}
		}

		class EndOfFileObject {
		}

		/// <summary>
		/// Indexes the source lines in a trie built at construction and answers longest-match
		/// queries for packee positions.
		/// </summary>
		class Matcher {
			SourceSection source;
			SourceSection packee;

			Node treeRoot; 

			internal Matcher(SourceSection source, SourceSection packee) {
				this.source =source;
				this.packee =packee;
				this.BuildTree();
			}

			/// <summary>
			/// Inserts every suffix of the source. A Leaf stands for the unstored remainder of one
			/// suffix and holds the source index of the line on its incoming edge. When an
			/// insertion reaches an existing Leaf, that Leaf is swapped for a Node that gets the
			/// old suffix's next line, and the walk retries from there. For source A,B,A: suffix 0
			/// adds A to Leaf(0), suffix 1 adds B to Leaf(1), suffix 2 turns A's Leaf into a Node
			/// with B to Leaf(1) and end-of-file to Leaf(3).
			/// </summary>
			void BuildTree() {
				SourceSection srcSource =this.source;
 
				treeRoot =new Node();
				for (int indexSrcRelativeLine =0;indexSrcRelativeLine<srcSource.Section.NumLines;indexSrcRelativeLine++) {
					int indexCurrentRelativeLine = indexSrcRelativeLine;

					TreeEntry currentEntry =treeRoot;
					Node parentNode =null;
					object parentKey =null;
					while (true) { 
						// Past the last line this reads the sentinel, so a suffix that is a prefix
						// of another still gets its own end-of-file edge.
						object text =srcSource.GetRelativeLine(indexCurrentRelativeLine);
						if (currentEntry is Node) {
							Node currentNode =(Node) currentEntry;
							TreeEntry edge =currentNode.TraceEdge(text);
							if (edge==null) {
								// This is a new path
								Leaf leaf = new Leaf(indexCurrentRelativeLine);
								currentNode.AddEdge(text, leaf);
								break;
							}
							else {
								currentEntry =edge;
								parentNode =currentNode;
								parentKey =text;
								// The index advances only when an edge is consumed; the leaf
								// branch below leaves it unchanged, so the same line is retried
								// against the new Node.
								indexCurrentRelativeLine++;
							}
						}
						else {
							// Its a leaf.
							Leaf leaf =(Leaf) currentEntry;
							Node newNode =new Node();
							// The new Node hangs under the key the Leaf had, so paths through it
							// are unchanged.
							parentNode.ReplaceEdge(parentKey, newNode);

							// The old Leaf's own line is already on the edge above, so its suffix
							// continues with the next line, keeping the rule that a Leaf's index
							// is its incoming edge's line.
							int indexRelativeLeafLine =leaf.IndexLine+1;

							object keyLeaf =srcSource.GetRelativeLine(indexRelativeLeafLine);
							Leaf leafNew =new Leaf(indexRelativeLeafLine);
							
							newNode.AddEdge(keyLeaf, leafNew);
							currentEntry =newNode;
						}
					}
				}
			}

			class TreeEntry {
			}

			class Leaf : TreeEntry {
				int indexLine;
				internal Leaf(int indexLine) {
					this.indexLine =indexLine;
				}

				internal int IndexLine {
					get {return indexLine;}
				}
			}

			/// <summary>
			/// firstAddedKey lets MatchAny follow some existing path down to a Leaf; Hashtable.Add
			/// throws on a duplicate key, which BuildTree avoids by adding only keys that TraceEdge
			/// did not find.
			/// </summary>
			class Node : TreeEntry {
				Hashtable edges =new Hashtable();
				object firstAddedKey;

				internal void AddEdge(object key, TreeEntry entry) {
					edges.Add(key, entry);
					if (firstAddedKey==null) 
						firstAddedKey =key;
				}

				internal void ReplaceEdge(object key, TreeEntry entry) {
					edges[key] =entry;
				}

				internal TreeEntry TraceEdge(object key) {
					return (TreeEntry) edges[key];
				}

				internal object PickAnyKey() {
					return firstAddedKey;
				}
			}

			/// <summary>
			/// Where MatchAll stopped in the trie and how many packee lines it consumed to get
			/// there.
			/// </summary>
			struct FullMatch {
				TreeEntry treeEntry;
				int nLines;

				internal FullMatch(TreeEntry treeEntry, int nLines) {
					this.treeEntry =treeEntry;
					this.nLines =nLines;
				}

				internal TreeEntry TreeEntry {
					get {return treeEntry;}
				}

				internal int NumLines {
					get {return nLines;}
				}
			}

			/// <summary>
			/// A run in source coordinates, as first line and length; (-1, 0) means no match.
			/// </summary>
			struct SectionMatch {
				int indexStartLine;
				int nLines;

				internal SectionMatch(int indexStartLine, int nLines) {
					this.indexStartLine =indexStartLine;
					this.nLines =nLines;
				}

				internal int IndexStartLine {
					get {return indexStartLine;}
				}

				internal int NumLines {
					get {return nLines;}
				}
			}


			/// <summary>
			/// Follows packee lines from the root until an edge is missing, a Leaf is reached or
			/// the packee ends, counting the lines consumed. Reaching a Leaf counts its line and
			/// stops, because the rest of that suffix is not stored as edges. The end check follows
			/// the step, so no edge is taken for the sentinel past the packee's end.
			/// </summary>
			FullMatch MatchAll(int indexPackeeRelativeLine) {
				int indexPackeeCurrentRelativeLine =indexPackeeRelativeLine;
				SourceSection packee =this.packee;

				Node currentNode =this.treeRoot;

				while (true) {
					object text =packee.GetRelativeLine(indexPackeeCurrentRelativeLine);

					TreeEntry edge =currentNode.TraceEdge(text);
					if (edge == null) {
						int numLines =indexPackeeCurrentRelativeLine-indexPackeeRelativeLine;
						return new FullMatch(currentNode, numLines);
					}
					else {
						indexPackeeCurrentRelativeLine++;
						if (edge is Leaf) {
							Leaf edgeLeaf =(Leaf) edge;
							int numLines =indexPackeeCurrentRelativeLine-indexPackeeRelativeLine;
							return new FullMatch(edgeLeaf, numLines);
						}
						else {
							currentNode =(Node) edge;
						}

						if (indexPackeeCurrentRelativeLine>=packee.Section.NumLines) {
							int numLinesEnd =indexPackeeCurrentRelativeLine-indexPackeeRelativeLine;
							return new FullMatch(currentNode, numLinesEnd);
						}
					}
				}
			}

			/// <summary>
			/// Turns MatchAll's result into source coordinates and, when the match stopped at a
			/// Leaf, extends it.
			/// </summary>
			SectionMatch MatchAny(int indexPackeeRelativeLine) {
				if (indexPackeeRelativeLine==9431)
					System.Console.WriteLine("asldkj");

				FullMatch match =MatchAll(indexPackeeRelativeLine);
				if (match.NumLines==0) {
					return new SectionMatch(-1, 0);
				}
				else {
					TreeEntry treeEntry =match.TreeEntry;
					// A match ending at a Node cannot be extended, but every Leaf below it shares
					// the matched prefix, so descending by first-added keys and subtracting the
					// steps taken recovers the source index of the last matched line.
					if (treeEntry is Node) {
						int numAdvancePath =0;
						while (treeEntry is Node) {
							Node node =(Node) treeEntry;
							object key =node.PickAnyKey();
							TreeEntry edge =node.TraceEdge(key);
							treeEntry =edge;
							numAdvancePath++;
						}

						Leaf leaf =(Leaf) treeEntry;

						// Example: 2 lines matched, then 3 steps down to Leaf(7), so the last
						// matched line is 7-3=4 and the first is 4+1-2=3.
						int indexStartLine =leaf.IndexLine-numAdvancePath;
						int matchSourceLine =indexStartLine+1-match.NumLines;
						return new SectionMatch(matchSourceLine, match.NumLines);
					}
					else {
						Leaf leaf =(Leaf) treeEntry;

						int indexStartLine =leaf.IndexLine;
						int matchSourceLine =indexStartLine+1-match.NumLines;
						// The lines from matchSourceLine through the leaf line are already known
						// to match, so counting resumes after them.
						int numRepeatLines =indexStartLine-matchSourceLine+1;
						int numMatches =numRepeatLines;
						while (true) {
							object lineSource =this.source.GetRelativeLine(matchSourceLine+numMatches);
							if (lineSource is EndOfFileObject)
								break;
							object linePackee =this.packee.GetRelativeLine(indexPackeeRelativeLine+numMatches);
							if (numMatches==816)
								System.Console.WriteLine("dsjahf");
							if (!lineSource.Equals(linePackee))
								break;
							numMatches++;
						}
						return new SectionMatch(matchSourceLine, numMatches);
					}
				}
			}

			internal void Test(int start) {
				MatchAny(start);
				System.Console.WriteLine("lksd");
			}


			/// <summary>
			/// Walks the packee with the same greedy steps as Pack, but prints each run or
			/// unmatched line to the console.
			/// </summary>
			internal void Test() {
				int indexCurrentLine =0;
				while (indexCurrentLine<packee.Section.NumLines) {
					SectionMatch match =this.MatchAny(indexCurrentLine);
					if (match.NumLines>0) {
						System.Console.WriteLine("Start: " + match.IndexStartLine + ", Length: " + match.NumLines);
						indexCurrentLine +=match.NumLines;
					}
					else {
						object text =this.packee.GetRelativeLine(indexCurrentLine);
						System.Console.WriteLine("New: \"" + text + '\"');
						indexCurrentLine++;
					}
				}
				System.Console.WriteLine("Done");
			}


			/// <summary>
			/// Greedy from left to right: at each packee position take MatchAny's run. Copy it only
			/// if copyPasteOverhead is strictly below the cost of inlining it. That cost is the
			/// summed line sizes, plus inlineOverhead when no inline lines are pending, since
			/// inlining would then start a new inline run.
			/// </summary>
			public PackedLineSet[] Pack(ILineSizeEstimator sizeEstimator, int copyPasteOverhead, int inlineOverhead) {
				int indexCurrentLine =0;
				System.Collections.ArrayList packed =new ArrayList();

				ArrayList newLines =new ArrayList();
				while (indexCurrentLine<packee.Section.NumLines) {
					SectionMatch match =this.MatchAny(indexCurrentLine);
					if (match.NumLines>0) {
						// We have a match.
						int copyPasteSize =copyPasteOverhead;

						int inlineSize =0;

						bool hasCachedInline =newLines.Count>0;
						if (!hasCachedInline)
							inlineSize +=inlineOverhead;						

						for (int i=0;i<match.NumLines;i++) {
							object line =this.packee.GetRelativeLine(indexCurrentLine+i);
							inlineSize+=sizeEstimator.EstimateSize(line);
						}

						// With copy overhead 0, inline overhead 9 and nothing pending, a two-line
						// run of lengths 4 and 3 costs 9+7=16 inline and is copied; a tie goes to
						// inlining.
						if (copyPasteSize<inlineSize) {
							// Pending lines are flushed first to keep packee order; InlineLineSet
							// takes its own array through ToArray, so the list can be cleared and
							// reused.
							if (hasCachedInline) {
								packed.Add(new InlineLineSet(newLines));
								newLines.Clear();
							}

							packed.Add(new CopyPastedLineSet(match.IndexStartLine, match.NumLines));
						}
						else {
							// A rejected run joins the pending inline lines, so the next match
							// finds lines pending and is not charged inlineOverhead.
							for (int i=0;i<match.NumLines;i++) {
								object line =this.packee.GetRelativeLine(indexCurrentLine+i);
								newLines.Add(line);
							}
						}

						indexCurrentLine+=match.NumLines;
					}
					else {
						// Unmatched lines are always inlined, one at a time.
						object line =this.packee.GetRelativeLine(indexCurrentLine);
						newLines.Add(line);
						indexCurrentLine++;
					}
				}

				// Flushes any lines still pending so that every packee line is covered.
				if (newLines.Count>0) {
					packed.Add(new InlineLineSet(newLines));
					newLines.Clear();
				}

				return (PackedLineSet[]) packed.ToArray(typeof(PackedLineSet));
			}

			public PackedLineSet[] Pack() {
				ILineSizeEstimator sizeEstimator =new DummySizeEstimator();
				// With every size 0, a match is copied only when nothing is pending, since 0 <
				// 1000 holds; right after inlined lines it is inlined, since 0 < 0 fails.
				return Pack(sizeEstimator, 0, 1000);
			}

			class DummySizeEstimator : ILineSizeEstimator {
				public int EstimateSize(object line) {
					return 0;
				}
			}
		}

		/// <summary>
		/// NumLines is how many consecutive packee lines the set covers.
		/// </summary>
		public class PackedLineSet {
			int numLines;
			internal PackedLineSet(int numLines) {
				this.numLines =numLines;
			}

			public int NumLines {
				get {return numLines;}
			}
		}

		/// <summary>
		/// IndexStartLine is the index in the current text from which NumLines lines are copied.
		/// </summary>
		public class CopyPastedLineSet : PackedLineSet {
			int indexStartLine;

			internal CopyPastedLineSet(int indexStartLine, int numLines) : base(numLines) {this.indexStartLine =indexStartLine;}

			public int IndexStartLine {
				get {return indexStartLine;}
			}
		}

		/// <summary>
		/// Carries the packee lines verbatim; NumLines equals the array length.
		/// </summary>
		public class InlineLineSet : PackedLineSet {
			object[] lines;

			internal InlineLineSet(object[] lines) : base(lines.Length) {this.lines =lines;}

			internal InlineLineSet(ArrayList lines) : this((object[]) lines.ToArray(typeof(object))) {}

			public object[] Lines {
				get {return lines;}
			}
		}
	}
}
