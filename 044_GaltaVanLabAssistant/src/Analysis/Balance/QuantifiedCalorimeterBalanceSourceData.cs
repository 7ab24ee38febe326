/*
 * Wraps a non-null calorimeter balance source together with its amount, both fixed at construction
 * and exposed as read-only fields.
 */
using System;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Performance;
using CalorimeterCommon;

namespace GaltaVan.LabAssistant.Analysis.Balance {
    /// <summary>
    /// Immutable class that links calorimeter source data 
    /// with a corresponding amount.
    /// </summary>
    public class QuantifiedCalorimeterBalanceSourceData {
        public readonly CalorimeterBalanceSourceData Source;
        public readonly double Amount;

        public QuantifiedCalorimeterBalanceSourceData(
            CalorimeterBalanceSourceData source,
            double amount) {

            // A missing source is rejected here; the amount is not checked.
            if (source == null) {
                throw new ArgumentNullException("source");
            }

            Source = source;
            Amount = amount;
        }
    }
}
