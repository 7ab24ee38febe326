/*
 * Reads a value whose type this program does not know by skipping its whole block, nested blocks
 * included, and keeps the raw source text so writeData can write it back as it was read. The
 * nested Type is created per unknown type name and makes the instances. With discardQuote set, the
 * text is skipped without being recorded.
 */
using System;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Com;

namespace GaltaVan.DataSets
{
    public class UnknownTypeValue : Value
    {
        public class Type : DataType
        {
            /// <summary>
            /// Passed to every value this type reads; it decides whether the source text is kept.
            /// </summary>
            private bool discardQuote;

            public Type(string name, bool discardQuote) : base(name, 0) {
                this.discardQuote = discardQuote;
            }

            protected internal override Value readValue(DatasetInputStream input, CreationContext context) {
                return new UnknownTypeValue(this, input, context, discardQuote);
            }
        } // Type

        private bool discardQuote;
        private ISourceQuote fullQuote;

        private UnknownTypeValue(Type type,
                                 DatasetInputStream input, CreationContext context, bool discardQuote)
            : base(type, input, context) {
            this.discardQuote = discardQuote;
            read(input, context);
        }

        /// <summary>
        /// The copy shares the source's quote object.
        /// </summary>
        private UnknownTypeValue(UnknownTypeValue src) : base(src) {
            discardQuote = src.discardQuote;
            fullQuote = src.fullQuote;
        }

        /// <summary>
        /// expectedEnds is a stack of open block kinds that starts as [1]. Each step closes the
        /// innermost block if its end comes next. Otherwise it opens a nested block reported by
        /// peekBlockBegin(7) and pushes its kind, reads and drops a whole quote block of kind 8, or
        /// skips one item. For example, [1] becomes [1, k] on a nested begin, [1] at its end, then
        /// [] at the outer end, and the loop stops.
        /// </summary>
        protected override void readData(DatasetInputStream input, ReadContext readContext) {
            if (!discardQuote)
                input.BeginQuotation();

            input.expectBlockBegin(1);

            IntVector expectedEnds = new IntVector();
            expectedEnds.Add(1);

            while (true) {
                if (expectedEnds.Count == 0) break;
                int blockEnd = expectedEnds[expectedEnds.Count - 1];
                if (input.peekBlockEnd(blockEnd) != 0) {
                    input.expectBlockEnd(blockEnd);
                    expectedEnds.RemoveAt(expectedEnds.Count - 1);
                } else {
                    // A nonzero result is the kind of block that begins next; 0 means none.
                    int blockBegin = input.peekBlockBegin(7);
                    if (blockBegin != 0) {
                        input.expectBlockBegin(blockBegin);
                        expectedEnds.Add(blockBegin);

                    } else if (input.peekBlockBegin(8) != 0) {
                        // A quote is read whole so that its contents are never taken for block
                        // markers.
                        input.expectBlockBegin(8);
                        input.readQuote();
                        input.expectBlockEnd(8);
                    } else
                        input.Skip();
                }
            }

            if (!discardQuote)
                fullQuote = input.EndQuotation();
        }

        /// <summary>
        /// Writes back the recorded source text instead of reformatting anything.
        /// </summary>
        protected override void writeData(DatasetOutputStream output, WriteContext writeContext) {
            output.WriteSourceQuote(fullQuote);
        }

        protected override Value cloneMe() {
            return new UnknownTypeValue(this);
        }
    } // UnknownTypeValue
}
