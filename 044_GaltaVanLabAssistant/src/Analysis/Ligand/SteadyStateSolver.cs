/*
 * Finds equilibrium concentrations by solving for one extent per reaction. Each substance's free
 * concentration is its initial value plus its signed counts times those extents, and each
 * reaction's residual is bindingConstant times the left-side mass-action product minus the
 * right-side product. The constructor indexes substances in order of first appearance and records
 * every reaction each one takes part in. updateParameters caches the current parameter values.
 * solve then runs ten bounded explicit time steps followed by ten Newton-Raphson steps and writes
 * out the concentrations and extents.
 */
using System;
using System.Collections;

using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Analysis.ChemModel;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
    public class SteadyStateSolver
    {
        private Model model;
        private ReactionEquation[] equations;
        /// <summary>
        /// Substances in index order; an index here is also the position in the concentration
        /// arrays passed to solve.
        /// </summary>
        private AnalysedSubstance[] substances = new AnalysedSubstance[0];
        private Hashtable substanceHashtable = new Hashtable();
        private MatrixUtilities matrixUtilities = new MatrixUtilities();
        /// <summary>
        /// One unknown per reaction: how far that reaction has run from left to right, in
        /// concentration units.
        /// </summary>
        private double[] variables;
        private double[] newtonRightside;
        /// <summary>
        /// Jacobian of the residuals, one row per reaction and one column per extent, rebuilt on
        /// every Newton iteration.
        /// </summary>
        private double[][] newtonMatrix;
        /// <summary>
        /// The last Newton step, kept after iterate so penalize can undo part of it.
        /// </summary>
        private double[] stepVec;

        /// <summary>
        /// One appearance of a substance in a reaction; negative marks the left side, where the
        /// substance is used up as the extent grows.
        /// </summary>
        private class Usage
        {
            internal int indexReaction;
            internal Parameter count;
            internal bool negative;

            internal double numericCount;

            internal Usage(int indexReaction, Parameter count, bool negative)
            {
                this.indexReaction = indexReaction;
                this.count = count;
                this.negative = negative;
                this.numericCount = count.Value;
            }
        }

        /// <summary>
        /// A term of one reaction side that points at its substance by index, so concentrations are
        /// read from the shared substances array.
        /// </summary>
        private class AnalysedComponent
        {
            private SteadyStateSolver owner;
            internal ReactionComponent reactionComponent;
            internal int indexSubstance;
            internal Parameter count;
            internal double numericCount;

            internal AnalysedComponent(SteadyStateSolver owner, ReactionComponent reactionComponent)
            {
                this.owner = owner;
                this.reactionComponent = reactionComponent;
                AnalysedSubstance analysedSubstance = owner.getAnalysedSubstance(reactionComponent.getSubstance());
                indexSubstance = analysedSubstance.index;
                count = reactionComponent.getCount();
                this.numericCount = count.Value;
            }

         }
         private class ReactionEquation
        {
            internal Reaction reaction;
            internal AnalysedComponent[] left;
            internal AnalysedComponent[] right;

            /// <summary>
            /// Stays 0 until updateParameters copies in the reaction's constant, so that call must
            /// come before solve.
            /// </summary>
            internal double bindingConstant;

            internal ReactionEquation(Reaction reaction)
            {
                this.reaction = reaction;
                left = new AnalysedComponent[reaction.left.Length];
                right = new AnalysedComponent[reaction.right.Length];
             }
        }

        private class AnalysedSubstance
        {
            internal Substance substance;
            internal int index;

            internal Usage[] usages = new Usage[0];

            internal double initialConcentration;
            /// <summary>
            /// Free concentration at the current extents, set by calculateFreeConcentrations and
            /// nudgeVariable; calculateFreeConcentrations also reads the previous value to size its
            /// penalty.
            /// </summary>
            internal double lastFreeConcentration;

            internal AnalysedSubstance(Substance substance)
            {
                this.substance = substance;
            }

            internal void addUsage(Usage usage)
            {
                this.usages = ArrayUtilities.Add(usages, usage);
            }
        }

        public SteadyStateSolver(Model model)
        {
            this.model = model;
            analyseModel();
            int numVariables = model.reactions.Length;
            variables = new double[numVariables];

            newtonRightside = new double[numVariables];
            newtonMatrix = MatrixUtilities.createPrimitiveMatrix(numVariables, numVariables);

            stepVec = new double[numVariables];
         }

        /// <summary>
        /// Registers a substance the first time it is seen and gives it the next index. Later calls
        /// with an equal key return the same entry, so a substance shared by several reactions has
        /// a single concentration.
        /// </summary>
        private AnalysedSubstance getAnalysedSubstance(Substance substance)
        {
            AnalysedSubstance analysedSubstance = (AnalysedSubstance)substanceHashtable[substance];
            if(analysedSubstance != null)
                return analysedSubstance;

            analysedSubstance = new AnalysedSubstance(substance);
            analysedSubstance.index = this.substances.Length;
            this.substances = ArrayUtilities.Add(this.substances, analysedSubstance);
            this.substanceHashtable[substance] = analysedSubstance;
            return analysedSubstance;
        }

        /// <summary>
        /// Visits each reaction once and attaches a Usage to the substance of every component on
        /// either side. Free concentrations and derivatives can then be found by looping over
        /// substances.
        /// </summary>
        private void analyseModel()
        {
            equations = new ReactionEquation[model.reactions.Length];

            for(int i = 0;i < model.reactions.Length;i++)
            {
                Reaction r = model.reactions[i];
                ReactionEquation re = new ReactionEquation(r);

                for(int j = 0;j < r.left.Length;j++)
                {
                    ReactionComponent left = r.left[j];
                    AnalysedSubstance analysedSubstance = getAnalysedSubstance(left.getSubstance());
                    analysedSubstance.addUsage(new Usage(i, left.getCount(), true));
                    re.left[j] = new AnalysedComponent(this, left);
                }
                re.right = new AnalysedComponent[r.right.Length];
                for(int j = 0;j < r.right.Length;j++)
                {
                    ReactionComponent right = r.right[j];
                    AnalysedSubstance analysedSubstance = getAnalysedSubstance(right.getSubstance());
                    analysedSubstance.addUsage(new Usage(i, right.getCount(), false));
                    re.right[j] = new AnalysedComponent(this, right);
                }

                equations[i] = re;
            }
        }

        public int getNumSubstances()
        {
            return substances.Length;
        }

        public int getNumReactions()
        {
            return equations.Length;
        }

        public int getIndexSubstance(Substance substance)
        {
            AnalysedSubstance analysedSubstance = (AnalysedSubstance)substanceHashtable[substance];

            if(analysedSubstance == null)
                return -1;

            return analysedSubstance.index;
        }

        /// <summary>
        /// Recomputes every free concentration from scratch as its initial value plus signed count
        /// times extent over all its usages. If any result is negative, returns the largest
        /// fraction of the last change that went past zero: previous 0.3 and new -0.1 give 0.1 /
        /// 0.4 = 0.25.
        /// </summary>
        private double calculateFreeConcentrations()
        {
            double penalty = 0;

            for(int i = 0;i < substances.Length;i++)
            {
                AnalysedSubstance substance = substances[i];

                double concentration = substance.initialConcentration;
                for(int j = 0;j < substance.usages.Length;j++)
                {
                    Usage usage = substance.usages[j];
                    int index = usage.indexReaction;
                    double var = variables[index];
                    double factor;
                    if(usage.negative)
                        factor = -usage.numericCount;
                    else
                        factor = usage.numericCount;

                    concentration += (factor * var);
                }
                // The penalty has to be taken before lastFreeConcentration is overwritten below,
                // because it needs the previous value.
                if(concentration < 0)
                {
                    double newPenalty = 0;
                    if(substance.lastFreeConcentration > 0)
                        newPenalty = -concentration / (substance.lastFreeConcentration - concentration);

                    if(newPenalty > penalty)
                        penalty = newPenalty;
                }
                substance.lastFreeConcentration = concentration;

            }

            return penalty;
        }

        /// <summary>
        /// Product of the side's concentrations, each raised to its count; an empty side gives 1.
        /// </summary>
        private double evaluateEquationSide(AnalysedComponent[] components)
        {
            double product = 1;
            for(int i = 0;i < components.Length;i++)
            {
                AnalysedComponent component = components[i];
                AnalysedSubstance substance = substances[component.indexSubstance];
                double concentration = substance.lastFreeConcentration;

                double factor = Math.Pow(concentration, component.numericCount);

                product *= factor;
            }

            return product;
        }

        /// <summary>
        /// Moves one extent and applies the same change, one step at a time, to the concentrations
        /// of the substances in that reaction. This gives what calculateFreeConcentrations would,
        /// without a full recompute or a negativity check.
        /// </summary>
        private void nudgeVariable(int index, double step)
        {
            variables[index] += step;

            for(int i = 0;i < substances.Length;i++)
            {
                AnalysedSubstance substance = substances[i];
                for(int j = 0;j < substance.usages.Length;j++)
                {
                    Usage usage = substance.usages[j];
                    int r = usage.indexReaction;
                    if(r == index)
                    {
                        double coeff = variables[r];

                        double c;

                        if(usage.negative)
                            c = -usage.numericCount;
                        else
                            c = usage.numericCount;

                        substance.lastFreeConcentration += c * step;

                    }
                }
            }
        }

        /// <summary>
        /// One explicit relaxation pass that moves each reaction in turn toward a zero residual,
        /// using concentrations already changed by the reactions before it.
        /// </summary>
        private void iterateTime()
        {
            for(int i = 0;i < equations.Length;i++)
            {
                ReactionEquation eq = equations[i];
                Reaction r = eq.reaction;

                double concentrationsOnLeft = evaluateEquationSide(eq.left);
                double concentrationsOnRight = evaluateEquationSide(eq.right);

                double reactionRate = concentrationsOnLeft * eq.bindingConstant - concentrationsOnRight;

                // We must not run into negative concentrations
                // during a time step
                double coeff = 1;
                bool coeffFound = false;
                for(int j = 0;j < substances.Length;j++)
                {
                    AnalysedSubstance substance = substances[j];
                    // Net signed count of this substance in reaction i, summed in case it appears
                    // more than once.
                    double k = 0;
                    for(int l = 0;l < substance.usages.Length;l++)
                    {
                        Usage usage = substance.usages[l];
                        int r2 = usage.indexReaction;
                        if(r2 == i)
                        {
                            double var = variables[r2];
                            double c;

                            if(usage.negative)
                                c = -usage.numericCount;
                            else
                                c = usage.numericCount;

                            k += c;
                        }
                    }
                    // d is how fast the substance changes per unit of step. Where d is negative,
                    // -concentration / d is the multiplier that would empty the substance, and
                    // coeff keeps the smallest such multiplier, never below 0. With concentration
                    // 0.4, net count -2 and rate 1, the limit is 0.2.
                    double d = k * reactionRate;
                    if(d < 0)
                    {
                        double denom = -substance.lastFreeConcentration / d;
                        if(denom < 0)
                            denom = 0;
                        if(!coeffFound || denom < coeff)
                            coeff = denom;
                        coeffFound = true;
                    }
                 }

                // coeff stays 1 when no substance falls, and it is 0 when a falling substance is
                // already empty, which leaves the reaction alone. Halving means a falling
                // substance loses at most half of what it has: above, the step is 0.1 and the
                // concentration drops to 0.2.
                if(coeff > 0)
                {
                    double step = reactionRate * coeff * 0.5;
                    nudgeVariable(i, step);

                    // Now for safety, we calculate the
                    // new change speed and see if it's
                    // a change of sign - if so,
                    // we correct back to zero
                    concentrationsOnLeft = evaluateEquationSide(eq.left);
                    concentrationsOnRight = evaluateEquationSide(eq.right);

                    double newReactionRate = (concentrationsOnLeft * eq.bindingConstant - concentrationsOnRight);

                    // A sign flip means the rate passed zero. If the rate varies linearly, ratio
                    // is the fraction of the step where it crossed, and the correction moves back
                    // to that point. Rates of 2 then -1 give a ratio of 2/3, so a third of the
                    // step is undone.
                    if(newReactionRate * reactionRate < 0)
                    {
                        double ratio = reactionRate / (reactionRate - newReactionRate);
                        double correction = -step * (1 - ratio);
                        nudgeVariable(i, correction);
                    }
                }
            }
        }


        private void clearDerivatives(double[] derivativesOut)
        {
            for(int i = 0;i < derivativesOut.Length;i++)
                derivativesOut[i] = 0;
        }

        /// <summary>
        /// Adds the derivative of one side's product with respect to every extent, using d(prod)/du
        /// = prod*n/u and du/dx = stoichiometric coefficient. scale is the factor applied to the
        /// side's product in the residual, so fullProduct is that product times scale.
        /// </summary>
        private void addDerivatives(AnalysedComponent[] components, double scale, double fullProduct, double[] derivativesOut)
        {
            for(int i = 0;i < components.Length;i++)
            {
                AnalysedComponent component = components[i];
                AnalysedSubstance substance = substances[component.indexSubstance];
                double u = substance.lastFreeConcentration;

                // first we calculate the differentiated polynomial
                double coeff;
                // At u = 0 the quotient is undefined, so the product rule is applied directly instead.
                if(u != 0)
                    coeff = fullProduct * component.numericCount / u;
                else
                {
                    // With a count of 1 this is scale times the other factors, since Math.Pow(0,
                    // 0) is 1; with a count above 1 the term is 0.
                    coeff = scale * component.numericCount * Math.Pow(u, component.numericCount - 1);
                    for(int m = 0;m < components.Length;m++)
                        if(m != i)
                            coeff *= Math.Pow(substances[components[m].indexSubstance].lastFreeConcentration, components[m].numericCount);
                }

                // Chain rule: the concentration depends on every reaction the substance takes part
                // in, so the term is spread over each of those extents, weighted by the signed
                // count.
                for(int j = 0;j < substance.usages.Length;j++)
                {
                    Usage usage = substance.usages[j];
                    int k = usage.indexReaction;

                    double d;

                    if(usage.negative)
                        d = -usage.numericCount;
                    else
                        d = usage.numericCount;


                    derivativesOut[k] += d * coeff;
                }
            }
        }

        /// <summary>
        /// Adds back penalty times the last Newton step, which iterate subtracted. The step is
        /// shortened until, by linear reckoning, no concentration is below zero.
        /// </summary>
        private void penalize(double penalty)
        {
            for(int i = 0;i < variables.Length;i++)
                variables[i] += stepVec[i] * penalty;

            calculateFreeConcentrations();
        }

        /// <summary>
        /// Builds the Newton system at the current extents: each right-side entry is a reaction's
        /// residual, and its row holds that residual's derivative with respect to each extent.
        /// Concentrations are refreshed first, and the last step is backed off if any concentration
        /// went negative.
        /// </summary>
        private void updateNewtonRaphsonMatrices()
        {
            double penalty = calculateFreeConcentrations();

            if(penalty > 0)
                penalize(penalty);

            for(int i = 0;i < equations.Length;i++)
            {
                ReactionEquation eq = equations[i];
                Reaction r = eq.reaction;

                double concentrationsOnLeft = evaluateEquationSide(eq.left);
                double concentrationsOnRight = evaluateEquationSide(eq.right);

                newtonRightside[i] = concentrationsOnLeft * eq.bindingConstant - concentrationsOnRight;

                clearDerivatives(newtonMatrix[i]);
                // The left side enters the residual multiplied by bindingConstant and the right
                // side multiplied by -1, which is what the scale and fullProduct arguments encode.
                addDerivatives(eq.left, eq.bindingConstant, concentrationsOnLeft * eq.bindingConstant, newtonMatrix[i]);
                addDerivatives(eq.right, -1, -concentrationsOnRight, newtonMatrix[i]);
            }
        }

        private void iterate()
        {
            updateNewtonRaphsonMatrices();

            matrixUtilities.solve(newtonMatrix, newtonRightside, stepVec);

            for(int i = 0;i < variables.Length;i++)
            {
                variables[i] -= stepVec[i];
            }
        }

        /// <summary>
        /// Copies the current Parameter values into the cached counts and binding constants. Call
        /// it after construction and again whenever the parameters change, because the solver
        /// otherwise keeps using the old numbers.
        /// </summary>
        public void updateParameters()
        {
            for(int i = 0;i < substances.Length;i++)
            {
                AnalysedSubstance analysedSubstance = substances[i];
                Usage[] usages = analysedSubstance.usages;
                for(int j = 0;j < usages.Length;j++)
                    usages[j].numericCount = usages[j].count.Value;
            }

            for(int i = 0;i < equations.Length;i++)
            {
                ReactionEquation eq = equations[i];
                eq.bindingConstant = eq.reaction.bindingConstant.Value;
                for(int j = 0;j < eq.left.Length;j++)
                    eq.left[j].numericCount = eq.left[j].count.Value;
                for(int j = 0;j < eq.right.Length;j++)
                    eq.right[j].numericCount = eq.right[j].count.Value;
            }
        }

        /// <summary>
        /// initialConcentrations is read by substance index and needs at least getNumSubstances
        /// entries. finalConcentrations and shift may be null to skip that output. The extents
        /// restart at 0 on each call.
        /// </summary>
        public void solve(double[] initialConcentrations, double[] finalConcentrations, double[] shift)
        {
            for(int i = 0;i < variables.Length;i++)
                variables[i] = 0;

            for(int i = 0;i < substances.Length;i++)
                substances[i].initialConcentration = substances[i].lastFreeConcentration = initialConcentrations[i];

            // With every extent at 0, this sets each free concentration to its initial value.
            calculateFreeConcentrations();

            // Fixed iteration counts with no convergence test: the time steps bring the state
            // close to equilibrium while keeping concentrations positive, and Newton then refines
            // it.
            for(int i = 0;i < 10;i++)
                iterateTime();

            for(int i = 0;i < 10;i++)
                iterate();

            calculateFreeConcentrations();

            if(finalConcentrations != null)
                for(int i = 0;i < substances.Length;i++)
                    finalConcentrations[i] = substances[i].lastFreeConcentration;

            if(shift != null)
                for(int i = 0;i < variables.Length;i++)
                    shift[i] = variables[i];
        }

        /// <summary>
        /// Builds M + 2 L ⇌ ML2 with binding constant 1000 and runs solve from all-zero
        /// concentrations. Indices follow first appearance, so M is 0, L is 1 and ML2 is 2.
        /// </summary>
        public static void main(String[] args)
        {
            Substance M = new Substance("M");
            Substance L = new Substance("L");
            Substance ML2 = new Substance("ML2");

            ReactionComponent[] left = {
                new ReactionComponent(1, M),
                new ReactionComponent(2, L)};

            ReactionComponent[] right = {
                new ReactionComponent(1, ML2)};

            Model model = new Model(
                new Reaction[] {
                    new Reaction(left, right, new NumericConstant(1000))});

            SteadyStateSolver ss = new SteadyStateSolver(model);

            double[] initialConcentrations = new double[3];
            double[] finalConcentrations = new double[3];
            ss.solve(initialConcentrations, finalConcentrations, null);
        }
    }
}
