/*
 * Keeps a list of named parameters, each either fixed or varied, and maps the varied ones onto a
 * packed array of unknowns. The handles that AddParameter returns are ParameterData objects tied
 * to this wrapper. Adding a parameter or changing Vary marks the layout stale, and the vector
 * getters and SetParameter rebuild it on demand. GetGuessVector and GetStepVector produce arrays
 * in that layout. GetParameter reads a value from such an array, or returns the parameter's guess
 * when it is fixed.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
    public class ParameterWrapper {
        private DoubleEx defaultStep;
        public DoubleEx DefaultStep { get => defaultStep; set => defaultStep = value; }

        /// <summary>
        /// Serves as both the handle given to callers and the record the wrapper lays out; Index is
        /// the parameter's slot in the unknowns array, or null when the parameter is fixed.
        /// </summary>
        private class ParameterData : HandleParameter {
            internal readonly ParameterWrapper Owner;
            internal readonly string Name;
            double guess;
            DoubleEx step;
            bool vary;
            internal int? Index;
            internal ParameterData(ParameterWrapper owner, string name, double _guess, bool _vary) {
                this.Owner = owner;
                this.Name = name;
                guess = _guess;
                vary = _vary;
            }

            /// <summary>
            /// Sets the flag without touching the owner's layout; it is only called from SetVary,
            /// which also marks the layout stale.
            /// </summary>
            internal bool InternalVary {
                get => vary;
                set {
                    vary = value;
                }
            }


            /// <summary>
            /// Setting Vary through the handle goes through the owner, so the layout is marked
            /// stale.
            /// </summary>
            public bool Vary { get => vary; set => Owner.SetVary(this, value); }
            public double Guess { get => guess; set => guess = value; }
            public DoubleEx Step { get => step; set => step = value; }
        }

        List<ParameterData> allParameters = new List<ParameterData>();
        int nUnknowns;
        bool isLayoutValid;

        public HandleParameter AddParameter(string name, double guess, bool vary) {
            ParameterData data = new ParameterData(this, name, guess, vary);
            allParameters.Add(data);
            isLayoutValid = false;
            return data;
        }

        public HandleParameter AddParameter(double guess, bool vary) {
            // Default names use the count before the new parameter is added, so the third
            // parameter added gets "Parameter2"; names are not checked for duplicates.
            string name = "Parameter" + allParameters.Count;
            return AddParameter(name, guess, vary);
        }

        public HandleParameter AddParameter(string name, double guess) {
            return AddParameter(name, guess, true);
        }

        public HandleParameter AddParameter(double guess) {
            return AddParameter(guess, true);
        }

        public HandleParameter AddKnownParameter(string name, double guess) {
            return AddParameter(name, guess, false);
        }

        public HandleParameter AddKnownParameter(double guess) {
            return AddParameter(guess, false);
        }

        public HandleParameter AddUnknownParameter(string name, double guess) {
            return AddParameter(name, guess, true);
        }

        public HandleParameter AddUnknownParameter(double guess) {
            return AddParameter(guess, true);
        }

        private ParameterData GetData(HandleParameter handleParameter) {
            // A handle from another wrapper is rejected; a HandleParameter that is not a
            // ParameterData fails the cast with InvalidCastException.
            ParameterData data = (ParameterData)handleParameter;
            if (data.Owner != this) {
                throw new ArgumentException("Unknown handle");
            }
            return data;
        }

        /// <summary>
        /// Uses the Index from the most recent layout, so parameters holds one value per varied
        /// parameter, in the order they were added.
        /// </summary>
        public double GetParameter(HandleParameter handleParameter, double[] parameters) {
            ParameterData data = GetData(handleParameter);
            int? index = data.Index;
            if (index.HasValue) {
                return parameters[index.Value];
            } else {
                return data.Guess;
            }
        }

        public void SetVary(HandleParameter handleParameter, bool vary) {
            ParameterData data = GetData(handleParameter);
            data.InternalVary = vary;
            isLayoutValid = false;
        }

        public void SetGuess(HandleParameter handleParameter, double guess) {
            ParameterData data = GetData(handleParameter);
            data.Guess = guess;
        }

        public void SetStep(HandleParameter handleParameter, double step) {
            ParameterData data = GetData(handleParameter);
            data.Step = (DoubleEx)step;
        }

        public void SetStepRelativeGuess(HandleParameter handleParameter, double relativeStep) {
            // Called only to check the handle before its guess is read; a guess of 50 with
            // relativeStep 0.01 gives a step of 0.5.
            GetData(handleParameter);
            SetStep(handleParameter, handleParameter.Guess * relativeStep);
        }

        /// <summary>
        /// Numbers the varied parameters 0, 1, … in the order they were added and clears the index
        /// of fixed ones; with A varied, B fixed and C varied, A gets 0, C gets 1 and nUnknowns is
        /// 2.
        /// </summary>
        private void PerformLayout() {
            nUnknowns = 0;
            for (int i = 0; i < allParameters.Count; i++) {
                ParameterData data = allParameters[i];
                if (data.Vary) {
                    data.Index = nUnknowns;
                    nUnknowns++;
                } else {
                    data.Index = null;
                }
            }
            isLayoutValid = true;
        }
        public double[] GetStepVector() {
            if (!isLayoutValid) {
                PerformLayout();
            }
            double[] vector = new double[nUnknowns];
            for (int i = 0; i < allParameters.Count; i++) {
                ParameterData data = allParameters[i];
                int? index = data.Index;
                if (index.HasValue) {
                    // A parameter without a valid step of its own uses DefaultStep; if that is not
                    // valid either, the whole call throws instead of returning part of a vector.
                    DoubleEx step = data.Step;
                    if (!step.Valid) {
                        step = defaultStep;
                    }
                    if (!step.Valid) {
                        throw new InvalidOperationException("Step data has not been provided");
                    }
                    vector[index.Value] = step.Value;
                }
            }
            return vector;
        }
        public double[] GetGuessVector() {
            if (!isLayoutValid) {
                PerformLayout();
            }
            double[] vector = new double[nUnknowns];
            for (int i = 0; i < allParameters.Count; i++) {
                ParameterData data = allParameters[i];
                int? index = data.Index;
                if (index.HasValue) {
                    // Fixed parameters have no slot, so their guesses are left out of the vector.
                    vector[index.Value] = data.Guess;
                }
            }
            return vector;
        }

        public double[] SetParameter(HandleParameter handleParameter, double value, double[] currentParameters) {
            if (!isLayoutValid) {
                PerformLayout();
            }
            ParameterData data = GetData(handleParameter);
            // For a varied parameter the result is a modified copy and the caller's array is left
            // untouched; for a fixed one the same array instance comes back unchanged.
            if (data.Index.HasValue) {
                double[] result = (double[])currentParameters.Clone();
                result[data.Index.Value] = value;
                return result;
            } else {
                return currentParameters;
            }
        }
    }
}
