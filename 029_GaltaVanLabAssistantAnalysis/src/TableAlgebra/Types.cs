/*
 * Declares small value types for the table algebra: CoordEntry pairs a coordinate with whether it
 * connects to the next point, and PointEval adds a value to that pair. CalculatedFunction returns
 * null from Evaluate for every input, and CalculatedTable and AlgebraColumn have no members.
 */
using System;

using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
    public struct CoordEntry
    {
        public readonly Double Coord;
        public readonly Boolean ConnectWithNext;

        public CoordEntry(Double coord, Boolean connectWithNext)
        {
            Coord = coord;
            ConnectWithNext = connectWithNext;
        }
    }

    public struct PointEval
    {
        public readonly Double Coord;
        public readonly Double Value;
        public readonly Boolean ConnectWithNext;

        public PointEval(Double coord, Double value, Boolean connectWithNext)
        {
            Coord = coord;
            Value = value;
            ConnectWithNext = connectWithNext;
        }
    }

    class CalculatedFunction : IPointSampleFunction
    {
        #region IDoubleFunction Members

        public double? Evaluate(double x)
        {
            return null;
        }

        #endregion
    }

    class CalculatedTable
    {        
    }

    class AlgebraColumn
    {
    }
}
