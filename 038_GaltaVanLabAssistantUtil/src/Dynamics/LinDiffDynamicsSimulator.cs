/*
 * Turns a linear system of state differential equations into a closed form. Solve analyses the
 * state equations once, pairs them with the given function as a single error equation, and asks
 * ExpSolveEquationSet for a solution in exponential modes. SimulatedState then writes each mode as
 * a weighted sum of streamed inputs plus a decaying initial term. SimulatedFunction projects the
 * error equation onto those modes and onto direct source values. Callers must fill input arrays in
 * the order given by the StreamedRequiredInput of the object they evaluate, because every
 * coefficient stores a position in that array.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Util.Dynamics {
    public partial class LinDiffDynamicsSimulator: LinDiffDynamicsBase {
        /// <summary>
        /// Guards AnalyseDiffEqs so that its work runs only while this flag is still false.
        /// </summary>
        private bool hasAnalysedDiffEqs = false;

        /// <summary>
        /// Builds one equation set per state, in the order of states, by calling each state's
        /// provider with EmptyParameterSet.
        /// </summary>
        private LinearEquation[][] GetStateDiffEquations() {
            LinearEquation[][] stateDiffEquations = new LinearEquation[states.Count][];
            for (int i = 0; i < states.Count; i++) {
                State state = states[i];
                stateDiffEquations[i] = CloneEqSet(state.EquationProvider(EmptyParameterSet));
            }
            return stateDiffEquations;
        }

        private double[] GetStateInitials() {
            // States without an initial-value provider keep the array default of 0.
            double[] initials = new double[states.Count];
            for (int i = 0; i < states.Count; i++) {
                State state = states[i];
                MultiParameterFunction initialValueProvider = state.InitialValueProvider;
                if (initialValueProvider != null) {
                    initials[i] = initialValueProvider(EmptyParameterSet);
                }
            }
            return initials;
        }

        private void AnalyseDiffEqs() {
            if (hasAnalysedDiffEqs) return;
            LinearEquation[][] stateDiffEquations = GetStateDiffEquations();
            AnalyseDiffEqs(stateDiffEquations);
            hasAnalysedDiffEqs = true;
        }

        private FullEquationSet BuildEquationSet(LinearSystem function) {
            LinearEquation[][] stateDiffEquations = GetStateDiffEquations();
            double[] initials = GetStateInitials();

            // The function becomes the one and only error equation; the SimulatedFunction
            // constructor rejects any other count.
            LinearEquation errEq = new LinearEquation(function);

            return new FullEquationSet(new LinearEquation[] { errEq }, stateDiffEquations, initials);
        }

        public SimulatedFunction Solve(LinearSystem function) {
            if (!hasAnalysedDiffEqs) AnalyseDiffEqs();
            FullEquationSet eqSet = BuildEquationSet(function);
            ExpSolvedEquationSet expSolvedEquationSet = ExpSolveEquationSet(eqSet);
            // A null result from the exponential solve is turned into a
            // CalculationFailedException. On success, the state and the function share the same
            // ExpSolution.
            if (expSolvedEquationSet == null) {
                throw new CalculationFailedException("Failed to solve differential equations");
            }
            SimulatedState simulatedState = new SimulatedState(this, expSolvedEquationSet.ExpSolution);
            return new SimulatedFunction(simulatedState, expSolvedEquationSet);
        }

        public static readonly double[] EmptyParameterSet = new double[] { };

        /// <summary>
        /// Input slot carrying a source's own value. SimulatedFunction appends these after the
        /// state's convolution inputs.
        /// </summary>
        public class SourceInput: SimulationInput {
            public readonly HandleLinearTerm HandleSource;

            internal SourceInput(HandleLinearTerm hSource) {
                HandleSource = hSource;
            }
        }

        /// <summary>
        /// Input slot for one source paired with the time constant of one exponential mode.
        /// SimulatedState creates one for each mode and source pair with a nonzero weight.
        /// </summary>
        public class ConvolutionInput: SimulationInput {
            public readonly double Tau;
            public readonly HandleLinearTerm HandleSource;

            internal ConvolutionInput(double tau, HandleLinearTerm hSource) {
                Tau = tau;
                HandleSource = hSource;
            }
        }

        public struct ArrayCoeff {
            public readonly int Index;
            public readonly double Coeff;

            internal ArrayCoeff(int index, double coeff) {
                Index = index;
                Coeff = coeff;
            }
        }

        public struct MatrixCoeff {
            public readonly int Row;
            public readonly int Column;
            public readonly double Coeff;
            internal MatrixCoeff(int row, int column, double coeff) {
                Row = row;
                Column = column;
                Coeff = coeff;
            }
        }

        public class SimulatedState {
            internal readonly LinDiffDynamicsSimulator Owner;
            private readonly ExpSolution ExpConvolutionSolution;
            public readonly SimulationInput[] StreamedRequiredInput;
            private ArrayCoeff[][] expConvoCoeffs;
            private ArrayCoeff[][] expDecayCoeffs;

            internal SimulatedState(LinDiffDynamicsSimulator owner, ExpSolution expSolution) {
                Owner = owner;
                ExpConvolutionSolution = expSolution;

                List<ArrayCoeff> arrayCoeffList = new List<ArrayCoeff>();
                List<SimulationInput> inputList = new List<SimulationInput>();

                // nExp is both the number of modes and the number of ExpDiffEquations rows read
                // below, so PInv must be at least nExp by nExp.
                int nExp = Owner.expConvolutionStates.Count;
                int nSource = Owner.sourceTerms.Count;

                double[,] PInvMat = expSolution.PInv.Entries;

                expConvoCoeffs = new ArrayCoeff[nExp][];
                int iInput = 0;

                for (int iExp = 0; iExp < nExp; iExp++)
                {
                    // Time constant of the mode: a diagonal entry of -0.5 gives Tau = 2.
                    double tau = -1.0d / expSolution.Diag[iExp];
                    for (int iSource = 0; iSource < nSource; iSource++) {
                        SourceTerm sourceState = Owner.sourceTerms[iSource];
                        int sourceIndex = sourceState.Handle.Index;
                        double sumCoeff = 0;


                        // The weight of a source in mode iExp is the sum, over equations, of
                        // PInv[iExp, iMatrix] times the source's coefficient in that equation. An
                        // equation whose coefficient array ends before the source's handle index
                        // counts as 0.
                        for (int iMatrix = 0; iMatrix < nExp; iMatrix++) {
                            LinearEquation matrixEq = expSolution.ExpDiffEquations[iMatrix];
                            double[] coeffs = matrixEq.System.Coeffs;
                            if (sourceIndex < coeffs.Length) {

                                double PInvv = PInvMat[iExp, iMatrix];
                                double coeff = coeffs[sourceIndex];
                                sumCoeff += PInvv * coeff;
                            }
                        }
                        // Only nonzero weights get an input slot, so input positions run
                        // consecutively, grouped by mode and then by source. With 2 modes and 2
                        // sources all nonzero, mode 0 reads inputs 0 and 1 and mode 1 reads inputs
                        // 2 and 3.
                        if (sumCoeff != 0.0d) {
                            arrayCoeffList.Add(new ArrayCoeff(iInput, sumCoeff));
                            inputList.Add(new ConvolutionInput(tau, sourceState.Handle));
                            iInput++;
                        }
                    }
                    expConvoCoeffs[iExp] = arrayCoeffList.ToArray();
                    // The list is reused for the next mode, so it is cleared after its contents
                    // are copied into this mode's array.
                    arrayCoeffList.Clear();
                }
                StreamedRequiredInput = inputList.ToArray();

            }

            internal int NumExpStates {
                get {
                    return Owner.expConvolutionStates.Count;
                }
            }

            /// <summary>
            /// Value of one mode: the weighted sum of its inputs plus InitialValues[mode] · exp(t ·
            /// Diag[mode]). An initial value of 3 with Diag -0.5 at t = 2 adds 3 · e^-1 ≈ 1.10.
            /// input must be laid out as in StreamedRequiredInput.
            /// </summary>
            internal double CalculateExp(int indexExpDiag, double[] input, double timeSinceOrigin) {
                ArrayCoeff[] coeffs = expConvoCoeffs[indexExpDiag];
                double value = 0;
                for (int i = 0; i < coeffs.Length; i++) {
                    int inputIndex = coeffs[i].Index;
                    value += coeffs[i].Coeff * input[inputIndex];
                }
                double initEvol = ExpConvolutionSolution.InitialValues[indexExpDiag];
                // A zero initial value skips the exponential entirely.
                if (initEvol != 0.0d) {
                    value +=
                        initEvol * System.Math.Exp(timeSinceOrigin * ExpConvolutionSolution.Diag[indexExpDiag]);
                }
                return value;
            }

            public double CalculateState(HandleLinearTerm hState, double[] input, double timeSinceOrigin) {
                // Maps modes back to the state through row IndexExpConvolution of P, and computes
                // only the modes whose P entry is nonzero. Any state that is not an
                // ExpConvolutionState reaches the throw below.
                State state = (State)Owner.terms[hState.Index];
                if (state is ExpConvolutionState) {
                    ExpConvolutionState expState = (ExpConvolutionState)state;
                    int iExp = expState.IndexExpConvolution;
                    double[,] pMat = ExpConvolutionSolution.P.Entries;
                    double total = 0.0d;

                    for (int i2Exp = 0; i2Exp < Owner.expConvolutionStates.Count; i2Exp++) {
                        double pVal = pMat[iExp, i2Exp];
                        if (pVal != 0.0d) {
                            double expVal = CalculateExp(i2Exp, input, timeSinceOrigin);
                            total += pVal * expVal;
                        }
                    }
                    return total;
                }
                throw new NotImplementedException("Integrals not yet implemented");
            }

        }

        /// <summary>
        /// Caches every mode value for one input array and time, so that Evaluate can read them
        /// instead of recomputing. Update must run with the same input and time before Evaluate is
        /// called.
        /// </summary>
        public class StatePrecalc {
            readonly SimulatedState State;
            internal double[] ExpEvals;

            public StatePrecalc(SimulatedState simulatedState) {
                State = simulatedState;
                ExpEvals = new double[State.NumExpStates];
            }

            public void Update(double[] input, double timeSinceOrigin) {
                for (int i = 0; i < ExpEvals.Length; i++) {
                    ExpEvals[i] = State.CalculateExp(i, input, timeSinceOrigin);
                }
            }
        }

        public class SimulatedFunction {
            public readonly SimulatedState State;
            public readonly SimulationInput[] StreamedRequiredInput;
            public readonly ArrayCoeff[] ExpProjection;
            public readonly ArrayCoeff[] InputProjection;

            internal SimulatedFunction(SimulatedState state, ExpSolvedEquationSet eqSet) {
                State = state;
                LinDiffDynamicsSimulator owner = State.Owner;
                // Exactly one error equation is accepted; its coefficients are read again by both
                // projection helpers.
                if (eqSet.ErrorEquations.Length != 1) {
                    throw new ArgumentException("Incorrect number of equations");
                }

                LinearEquation eq = eqSet.ErrorEquations[0];

                double[] coeffs = eq.System.Coeffs;
                ExpProjection = CalculateExpProjection(eqSet);
                InputProjectionData sourceProjection = CalculateInputProjection(eqSet);
                StreamedRequiredInput = sourceProjection.RequiredInput;
                InputProjection = sourceProjection.InputCoeffs;
            }

            /// <summary>
            /// For each exp-convolution state i with coefficient c in the error equation, adds c ·
            /// P[i, i2] to the weight of mode i2. This writes the function as a combination of mode
            /// values. Zero weights are then dropped and the array trimmed. Example: c = 2 with P
            /// row [0.5, 0] yields the single entry (0, 1.0).
            /// </summary>
            private  ArrayCoeff[] CalculateExpProjection(ExpSolvedEquationSet eqSet) {
                LinDiffDynamicsSimulator owner = State.Owner;
                LinearEquation eq = eqSet.ErrorEquations[0];
                double[] eqCoeffs = eq.System.Coeffs;
                double[,] pMat = eqSet.ExpSolution.P.Entries;
                double[] preCoeffs = new double[owner.expConvolutionStates.Count];
                for (int i = 0; i < owner.expConvolutionStates.Count; i++) {
                    ExpConvolutionState st = owner.expConvolutionStates[i];
                    int statehIndex = st.Handle.Index;
                    if (statehIndex < eqCoeffs.Length) {
                        double value = eqCoeffs[statehIndex];
                        if (value != 0) {
                            for (int i2 = 0; i2 < owner.expConvolutionStates.Count; i2++) {

                                double pval = pMat[i, i2];
                                if (pval != 0) {
                                    double ival = value * pval;
                                    preCoeffs[i2] += ival;
                                }
                            }
                        }
                    }
                }

                ArrayCoeff[] expProjection = new ArrayCoeff[owner.expConvolutionStates.Count];
                int inputIndex = 0;
                for (int i = 0; i < preCoeffs.Length; i++) {
                    double val = preCoeffs[i];
                    if (val != 0.0d) {
                        expProjection[inputIndex++] = new ArrayCoeff(i, val);
                    }
                }
                if (inputIndex < preCoeffs.Length) {
                    ArrayCoeff[] expProjectionShortened = new ArrayCoeff[inputIndex];
                    Array.Copy(expProjection, expProjectionShortened, inputIndex);
                    expProjection = expProjectionShortened;
                }
                return expProjection;
            }

            private struct InputProjectionData {
                internal readonly ArrayCoeff[] InputCoeffs;
                internal readonly SimulationInput[] RequiredInput;
                internal InputProjectionData(ArrayCoeff[] inputCoeffs, SimulationInput[] requiredInput) {
                    InputCoeffs = inputCoeffs;
                    RequiredInput = requiredInput;
                }
            }
            private  InputProjectionData CalculateInputProjection(ExpSolvedEquationSet eqSet) {
                LinDiffDynamicsSimulator owner = State.Owner;
                LinearEquation eq = eqSet.ErrorEquations[0];
                double[] eqCoeffs = eq.System.Coeffs;
                int sourceCount = owner.sourceTerms.Count;
                ArrayCoeff[] sourceInputCoeffs = new ArrayCoeff[sourceCount];
                SimulationInput[] additionalRequiredInput = new SimulationInput[sourceCount];
                int inputIndex = 0;
                // Direct source inputs are numbered after the state's convolution inputs. If the
                // state has 3 inputs and the error equation has nonzero coefficients for sources 0
                // and 2, those get input positions 3 and 4, and the required input grows to 5
                // entries.
                int inputStartIndex = State.StreamedRequiredInput.Length;
                for (int i = 0; i < owner.sourceTerms.Count; i++) {
                    SourceTerm sourceState = owner.sourceTerms[i];
                    int sourceIndex = sourceState.Handle.Index;
                    if (sourceIndex < eqCoeffs.Length) {
                        double value = eqCoeffs[sourceIndex];
                        if (value != 0.0d) {

                            sourceInputCoeffs[inputIndex] = new ArrayCoeff(inputIndex + inputStartIndex, value);
                            additionalRequiredInput[inputIndex] = new SourceInput(sourceState.Handle);
                            inputIndex++;
                        }
                    }
                }
                if (inputIndex < sourceInputCoeffs.Length) {
                    ArrayCoeff[] sourceProjectionShortened = new ArrayCoeff[inputIndex];
                    Array.Copy(sourceInputCoeffs, sourceProjectionShortened, inputIndex);
                    sourceInputCoeffs = sourceProjectionShortened;
                }

                SimulationInput[] requiredInput;
                // When no source appears directly, the state's own input array is reused rather
                // than a new one being built.
                if (inputIndex > 0) {
                    requiredInput = new SimulationInput[State.StreamedRequiredInput.Length + inputIndex];
                    Array.Copy(State.StreamedRequiredInput, requiredInput, inputStartIndex);
                    Array.Copy(additionalRequiredInput, 0, requiredInput, inputStartIndex, inputIndex);
                } else {
                    requiredInput = State.StreamedRequiredInput;
                }
                return new InputProjectionData(sourceInputCoeffs, requiredInput);
            }

            /// <summary>
            /// Adds the error equation's direct source terms, read from positions after the state's
            /// inputs.
            /// </summary>
            private double CalculateInputContrib(double[] input) {
                double val = 0;
                for (int ic = 0; ic < InputProjection.Length; ic++) {
                    int inputIndex = InputProjection[ic].Index;
                    val += InputProjection[ic].Coeff * input[inputIndex];
                }
                return val;
            }

            /// <summary>
            /// Computes each needed mode on the spot; only modes with a nonzero projection are
            /// evaluated.
            /// </summary>
            public double Evaluate(double[] input, double timeSinceOrigin) {
                double val = 0;
                for (int ic = 0; ic < ExpProjection.Length; ic++) {
                    int stateIndex = ExpProjection[ic].Index;
                    double stateVal = State.CalculateExp(stateIndex, input, timeSinceOrigin);
                    val += ExpProjection[ic].Coeff * stateVal;
                }
                val += CalculateInputContrib(input);
                return val;
            }
            /// <summary>
            /// Reads mode values from statePrecalc, whose content comes from its last Update, so
            /// that call must have used the same input and time.
            /// </summary>
            public double Evaluate(double[] input, StatePrecalc statePrecalc) {
                double val = 0;
                for (int ic = 0; ic < ExpProjection.Length; ic++) {
                    int stateIndex = ExpProjection[ic].Index;
                    double stateVal = statePrecalc.ExpEvals[stateIndex];
                    val += ExpProjection[ic].Coeff * stateVal;
                }
                val += CalculateInputContrib(input);
                return val;
            }
        }
    }
}
