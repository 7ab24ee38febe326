/*
 * Holds one immutable term of a linear combination: the referenced table, its weight, the data
 * column key, an optional coordinate column key and a baseline flag. The four-argument constructor
 * leaves KeyCoordColumn null, which LinearComboFactory treats as an index-based term.
 */
using System;

using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations
{
    public class LinearTerm
    {
        public readonly ExternalValue RefTable;
        public readonly Double Weight;
        public readonly String KeyDataColumn;
        public readonly String KeyCoordColumn;
        public readonly Boolean SubtractBaseline;

        public LinearTerm(ExternalValue refTable, Double weight, String keyDataColumn, String keyCoordColumn, Boolean subtractBaseline)
        {
            RefTable = refTable;
            Weight = weight;
            KeyDataColumn = keyDataColumn;
            KeyCoordColumn = keyCoordColumn;
            SubtractBaseline = subtractBaseline;
        }

        public LinearTerm(ExternalValue refTable, Double weight, String keyDataColumn, Boolean subtractBaseline)
        {
            RefTable = refTable;
            Weight = weight;
            KeyDataColumn = keyDataColumn;
            SubtractBaseline = subtractBaseline;
        }
    }
}
