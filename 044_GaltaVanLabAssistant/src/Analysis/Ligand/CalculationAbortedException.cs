/*
 * Exception type that carries no message or data beyond the base Exception.
 */
using System;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
    internal class CalculationAbortedException : Exception
    {
        public CalculationAbortedException()
        {
        }
    }
}
