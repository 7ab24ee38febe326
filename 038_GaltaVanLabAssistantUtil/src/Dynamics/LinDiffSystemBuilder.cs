/*
 * Builds a linear differential system by registering terms: one constant identity term, then
 * inputs and states, each given the next consecutive index and a LinearSystem holding a unit
 * coefficient at that index. The term list keeps each term at the position equal to its index; the
 * identity and inputs are also counted as source terms, and each state keeps the providers that
 * produce its derivative equations and its initial value from a parameter array. Small wrapper
 * classes turn the different provider shapes into one EquationProvider form, and plain numbers
 * become constant functions. LinearSystem objects reach back into the builder through a nested
 * manager, which uses the term list to map a coefficient vector onto the derivative terms that a
 * subclass supplies. A state can be added in one call, or allocated first so other equations can
 * refer to its handle, and given its equation later.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
using System;
using System.Collections.Generic;

using GaltaVan.Mathematics;
using GaltaVan.Dynamics;

public class LinDiffSystemBuilder {
	/// <summary>
	/// Passed to every LinearSystem.Create call so that systems built here can ask this builder for
	/// the identity handle, new coefficient arrays and derivatives.
	/// </summary>
	private readonly ILinearSystemManager LinSysManager;

    /// <summary>
    /// Built with an empty coefficient array, so every coefficient read through GetCoeff is 0.
    /// </summary>
    public readonly LinearSystem Zero;
    public readonly LinearSystem Error;
    /// <summary>
    /// Noise and Error are one shared object, not two separate systems.
    /// </summary>
    public readonly LinearSystem Noise;
    
    #region Building and adding system terms
    public readonly HandleLinearTerm Identity;
    /// <summary>
    /// Next free term index; AddLinearTerm hands it out and increments it, so indices run 0, 1, 2,
    /// ... in the order terms are added.
    /// </summary>
    private int nTerms;

    /// <summary>
    /// LinSysManager must exist before the LinearSystem.Create calls that take it, and the identity
    /// must be registered first so that it gets term index 0 and source index 0.
    /// </summary>
    public LinDiffSystemBuilder() {
        LinSysManager = new LinearSystemManager(this);
        
        Zero = LinearSystem.Create(new double[0], 0.0f, LinSysManager);
        Noise = Error = LinearSystem.Create(new double[0], 1.0f, LinSysManager);
        
        Identity = AddLinearTerm("Identity");
        // The identity term is added both to the term list, at the position equal to its index,
        // and to the source list.
        IdentityTerm identityTerm = new IdentityTerm(Identity, m_sourceTerms.Count);
        m_terms.Add(identityTerm);
        m_sourceTerms.Add(identityTerm);
    }
    #region Coefficient manipulation utilities

    /// <summary>
    /// Coefficient arrays may be shorter than the number of terms, because a term created at index
    /// i gets an array of length i + 1; indices past the end count as 0. Example: for [0, 0, 1],
    /// index 4 gives 0.0.
    /// </summary>
    protected static double GetCoeff(double[] rawCoeffs, int indexRawCoeff) {
        if (indexRawCoeff >= rawCoeffs.Length) {
            return 0.0;
        } else {
            return rawCoeffs[indexRawCoeff];
        }
    }
    /// <summary>
    /// Same convention as GetCoeff: an index beyond the equation's coefficient array counts as a
    /// zero coefficient.
    /// </summary>
    protected static bool IsCoeffZero(LinearEquation equation, int indexCoeff) {
        double[] coeffs = equation.System.Coeffs;
        if (indexCoeff >= coeffs.Length) {
            return true;
        } else {
            return (coeffs[indexCoeff] == 0.0);
        }
    }
    #endregion
    #region Terms and Source Terms
    /// <summary>
    /// Base record linking a term's name to its handle; its position in m_terms matches
    /// Handle.Index.
    /// </summary>
    protected class Term {
        internal readonly string Name;
        internal readonly HandleLinearTerm Handle;
        
        internal Term(HandleLinearTerm handle) {
            Handle = handle;
            this.Name = handle.Name;
        }
        
    }
    /// <summary>
    /// A term with no equation of its own (the identity or an input); IndexSource is its position
    /// in the source list.
    /// </summary>
    protected class SourceTerm : Term {
        internal readonly int IndexSource;
        internal SourceTerm(HandleLinearTerm handle, int indexSource) : base(handle) {
            IndexSource = indexSource;
        }
    }
    protected class InputTerm : SourceTerm {
        internal InputTerm(HandleLinearTerm handle, int indexSource) : base(handle, indexSource) {}
    }
    
    protected class IdentityTerm : SourceTerm {
        internal IdentityTerm(HandleLinearTerm handle, int indexSource) : base(handle, indexSource) {}
    }
    /// <summary>
    /// A state variable with its initial-value function and one or more providers of its derivative
    /// equations.
    /// </summary>
    protected class State : Term {
        
        private MultiParameterFunction m_initialValueProvider;
        
        private List<EquationProvider> m_equationProviders = new List<EquationProvider>();
        /// <summary>
        /// Cached array form of m_equationProviders, built on first read and cleared by
        /// AddEquationProvider so it never goes stale.
        /// </summary>
        private EquationProvider[] m_equationProviderArray;
        
        internal State(HandleLinearTerm handle, EquationProvider equationProvider, 
                                                MultiParameterFunction initialValueProvider) : base(handle) {
            
            m_initialValueProvider = initialValueProvider;
            // A null provider is skipped, so the state can start with no equations and receive one
            // later.
            if (equationProvider != null) {
                m_equationProviders.Add(equationProvider);
            }
        }
        internal State(HandleLinearTerm handle) : base(handle) {
        }
        internal MultiParameterFunction InitialValueProvider {
            get {
                return m_initialValueProvider;
            }
        }
        
        internal int NumEquationProviders {
            get {
                return m_equationProviders.Count;
            }
        }
        
        internal EquationProvider GetEquationProvider(int indexProvider) {
            return m_equationProviders[indexProvider];
        }

        internal EquationProvider[] EquationProviders {
            get {
                if (m_equationProviderArray == null) {
                    m_equationProviderArray = m_equationProviders.ToArray();
                }
                return m_equationProviderArray;
            }
        }
        /// <summary>
        /// Calls every provider with the same parameters and concatenates the equations in the
        /// order the providers were added; with no providers the result is an empty array.
        /// </summary>
        internal LinearEquation[] RetrieveEquations(double[] parameters) {
            // With one provider its array is returned as is; for a SingleEquationProviderWrapper
            // that is the same one-element array on every call, so a later call replaces element 0
            // of an earlier result.
            if (m_equationProviders.Count == 1) {
                return m_equationProviders[0](parameters);
            } else {
                List<LinearEquation> equationList = new List<LinearEquation>();
                for (int i = 0; i < m_equationProviders.Count; i++) {
                    LinearEquation[] eqns = m_equationProviders[i](parameters);
                    equationList.AddRange(eqns);
                }

                return equationList.ToArray();

            }
        }

        internal void SetInitialValueProvider(MultiParameterFunction initialValueProvider) {
            m_initialValueProvider = initialValueProvider;
        }
        /// <summary>
        /// Clears the cached array so the next read of EquationProviders includes the new provider.
        /// </summary>
        internal void AddEquationProvider(EquationProvider equationProvider) {
            m_equationProviders.Add(equationProvider);
            m_equationProviderArray = null;
        }
    }
    #endregion
    /// <summary>
    /// Counts m_terms, which matches nTerms once each AddLinearTerm call is followed by its
    /// m_terms.Add.
    /// </summary>
    protected int NumTerms {
        get {
            return m_terms.Count;
        }
    }
    #region Equation differentiation
    
    /// <summary>
    /// Connects LinearSystem objects back to their builder: Identity and Differentiate go to the
    /// owner, while coefficient arrays are freshly allocated.
    /// </summary>
    private class LinearSystemManager : ILinearSystemManager {
        private LinDiffSystemBuilder m_owner;
        
        internal LinearSystemManager(LinDiffSystemBuilder owner) {
            m_owner = owner;
        }

        public HandleLinearTerm Identity {
            get {
                return m_owner.Identity;
            }
        }
        
        /// <summary>
        /// Returns a new array, so every coefficient starts at 0.
        /// </summary>
        public double[] AllocateCoeffArray(int length) {
            return new double[length];
        }
        public double[] Differentiate(double[] coeffArray) {
            return m_owner.Differentiate(coeffArray);
        }
    }
    
    /// <summary>
    /// Subclasses supporting derivatives return the handle of the term that stands for the
    /// derivative of hTerm; the base class throws, so any derivative request ends in
    /// InvalidOperationException.
    /// </summary>
    protected virtual HandleLinearTerm Differentiate(HandleLinearTerm hTerm) {
        throw new InvalidOperationException("Differentiation is not supported by this LinDiffSystemBuilder");
    }
    /// <summary>
    /// Maps a coefficient vector over terms to the vector of their derivatives: each nonzero
    /// coefficient moves to the index of its term's derivative term. Example: [3, 0, 2] with
    /// identity at 0 and a state at 2 whose derivative term has index 5 gives 2 at index 5; the
    /// identity's 3 is dropped because a constant's derivative is zero.
    /// </summary>
    private double[] Differentiate(double[] coeffArray) {
        double[] retVal = new double[NumTerms];
        
        for (int indexCoeff = 0; indexCoeff < coeffArray.Length; indexCoeff++) {
            double coeff = coeffArray[indexCoeff];
            if (coeff != 0.0) {
                Term term = m_terms[indexCoeff];
                HandleLinearTerm hTerm = term.Handle;
                // The identity term is skipped, so constant parts vanish from the result.
                if (hTerm != Identity) {
                    HandleLinearTerm hInnerTerm = Differentiate(hTerm);
                    int indexInnerCoeff = hInnerTerm.Index;
                    // The override may add terms during this loop, so a derivative index can lie
                    // past the array sized at the start; it is then resized to the current
                    // NumTerms.
                    if (indexInnerCoeff >= retVal.Length) {
                        retVal = GaltaVan.Util.MemUtilities.realloc(retVal, this.NumTerms);
                    }
                    // Adds rather than assigns, because two terms can share the same derivative
                    // term.
                    retVal[indexInnerCoeff] += coeff;
                }
            }    
        }

        return retVal;
    }
    #endregion
    /// <summary>
    /// All terms in index order; Differentiate and the handle-based AddState methods look terms up
    /// here by Handle.Index.
    /// </summary>
    private List<Term> m_terms = new List<Term>();
    
    protected int NumSourceTerms {
        get {
            return m_sourceTerms.Count;
        }
    }
    protected SourceTerm GetSourceTerm(int indexSource) {
        return m_sourceTerms[indexSource];
    }
    private List<SourceTerm> m_sourceTerms = new List<SourceTerm>();
    private List<InputTerm> m_inputTerms = new List<InputTerm>();
    private List<State> m_states = new List<State>();
    
    protected int NumStates {
        get {
            return m_states.Count;
        }
    }
    protected State GetState(int indexState) {
        return m_states[indexState];
    }

    protected Term GetTerm(int indexTerm) {
        return m_terms[indexTerm];
    }

    /// <summary>
    /// Reserves the next index and builds the term's own LinearSystem with a single 1.0 at that
    /// index; each caller must add the matching Term to m_terms immediately to keep list positions
    /// equal to indices. Example: the third call gives index 2 and coefficients [0, 0, 1].
    /// </summary>
    private HandleLinearTerm AddLinearTerm(string name) {
        int index;
        double[] coeffs;
        LinearSystem linSys;
        
        index = nTerms++;
        coeffs = new double[nTerms];
        coeffs[index] = 1.0;

        linSys = LinearSystem.Create(coeffs, 0.0f, LinSysManager);
        return new HandleLinearTerm(index, linSys, name);
    }
    public HandleLinearTerm AddInput(string name) {
        HandleLinearTerm hTerm = AddLinearTerm(name);
        // The source index is taken before adding, and the identity holds source index 0, so the
        // first input gets source index 1.
        InputTerm term = new InputTerm(hTerm, m_sourceTerms.Count);
        m_terms.Add(term);
        m_inputTerms.Add(term);
        m_sourceTerms.Add(term);
    
        return hTerm;
    }
    public HandleLinearTerm AddInput() {
        // Default names count inputs only: after two inputs the next is named "Input2".
        return AddInput("Input" + m_inputTerms.Count);
    }
    /// <summary>
    /// Registers a state with no equation or initial value; use the AddState overloads taking
    /// hState to fill them in once the handle is available.
    /// </summary>
    public HandleLinearTerm AllocateState(string name) {
        HandleLinearTerm hTerm = AddLinearTerm(name);
        State term = new State(hTerm);
        m_terms.Add(term);
    
        m_states.Add(term);
        return hTerm;
    }
    public HandleLinearTerm AllocateState() {
        return AllocateState("State" + m_states.Count);
    }
    /// <summary>
    /// Core state registration; every overload that creates a new state ends here. A null provider
    /// leaves the state without equations.
    /// </summary>
    public HandleLinearTerm AddState(string name, EquationProvider stateDotEquationProvider, 
                                            MultiParameterFunction initialValueProvider) {
        HandleLinearTerm hTerm = AddLinearTerm(name);
        State term = new State(hTerm, stateDotEquationProvider, initialValueProvider);
        m_terms.Add(term);
    
        m_states.Add(term);
        return hTerm;
    }

    /// <summary>
    /// The number is wrapped as a constant function that ignores the parameter array.
    /// </summary>
    public HandleLinearTerm AddState(string name, EquationProvider stateDotEquationProvider, double initialValue) {
        return AddState(name, stateDotEquationProvider,                                                   
                                    ConstantFunction.FromValue(initialValue));
    }
    public HandleLinearTerm AddState(EquationProvider stateDotEquationProvider, 
                                            MultiParameterFunction initialValueProvider) {
        return AddState("State" + m_states.Count, stateDotEquationProvider, initialValueProvider);
    }
    public HandleLinearTerm AddState(EquationProvider stateDotEquationProvider, double initialValue) {
        return AddState(stateDotEquationProvider,                                                   
                                    ConstantFunction.FromValue(initialValue));
    }
    /// <summary>
    /// A single-equation provider is wrapped so it returns a one-element array.
    /// </summary>
    public HandleLinearTerm AddState(string name, SingleEquationProvider singleStateDotEquationProvider, 
                                         MultiParameterFunction initialValueProvider) {
        SingleEquationProviderWrapper wrapper = new SingleEquationProviderWrapper(singleStateDotEquationProvider);
        return AddState(name, wrapper.Handler, initialValueProvider);
    }
    public HandleLinearTerm AddState(string name, SingleEquationProvider singleStateDotEquationProvider, double initialValue) {
        return AddState(name, singleStateDotEquationProvider,                                    
                                    ConstantFunction.FromValue(initialValue));
    }
    public HandleLinearTerm AddState(SingleEquationProvider singleStateDotEquationProvider, 
                                         MultiParameterFunction initialValueProvider) {
        SingleEquationProviderWrapper wrapper = new SingleEquationProviderWrapper(singleStateDotEquationProvider);
        return AddState(wrapper.Handler, initialValueProvider);
    }
    public HandleLinearTerm AddState(SingleEquationProvider singleStateDotEquationProvider, double initialValue) {
        return AddState(singleStateDotEquationProvider,                                    
                                    ConstantFunction.FromValue(initialValue));
    }
    /// <summary>
    /// A LinearSystem provider is wrapped twice: first into a single-equation provider, then by the
    /// SingleEquationProvider overload into an array provider.
    /// </summary>
    public HandleLinearTerm AddState(string name, LinearSystemProvider singleStateDotLinSysProvider, 
                                        MultiParameterFunction initialValueProvider) {
        LinearSystemProviderWrapper wrapper = new LinearSystemProviderWrapper(singleStateDotLinSysProvider);
        return AddState(name, wrapper.Handler, initialValueProvider);
    }
    public HandleLinearTerm AddState(string name, LinearSystemProvider singleStateDotLinSysProvider, double initialValue) {
        return AddState(name, singleStateDotLinSysProvider,                                    
                                    ConstantFunction.FromValue(initialValue));
    }
    public HandleLinearTerm AddState(LinearSystemProvider singleStateDotLinSysProvider, 
                                        MultiParameterFunction initialValueProvider) {
        LinearSystemProviderWrapper wrapper = new LinearSystemProviderWrapper(singleStateDotLinSysProvider);
        return AddState(wrapper.Handler, initialValueProvider);
    }
    public HandleLinearTerm AddState(LinearSystemProvider singleStateDotLinSysProvider, double initialValue) {
        return AddState(singleStateDotLinSysProvider,                                    
                                    ConstantFunction.FromValue(initialValue));
    }


    
    /// <summary>
    /// Completes a state made by AllocateState or added without a provider; it must be called once,
    /// before any other provider is attached.
    /// </summary>
    public void AddState(HandleLinearTerm hState, EquationProvider stateDotEquationProvider, MultiParameterFunction initialValueProvider) {
        if (stateDotEquationProvider == null) {
            throw new ArgumentException("stateDotEquationProvider must not be null","stateDotEquationProvider");
        }
        // Indexing m_terms throws if the index is outside the list; "as" yields null for an input
        // or the identity, which gives the "not been added" error.
        State term = m_terms[hState.Index] as State;
        if (term == null) {
            throw new ArgumentException("Given state has not been added");
        }
        // Rejects a state that already has a provider, so this method cannot attach a second one;
        // use AddStateEquation for that.
        if (term.NumEquationProviders != 0) {
            throw new ArgumentException("State has already been initialized");
        }
        // A null initial value keeps whatever the state already has instead of clearing it.
        if (initialValueProvider != null) {
            if (term.InitialValueProvider != null) {
                    throw new ArgumentException("Initial value has already been set");
            }
            term.SetInitialValueProvider(initialValueProvider);
        }
        term.AddEquationProvider(stateDotEquationProvider);
    }
    public void AddState(HandleLinearTerm hState, EquationProvider stateDotEquationProvider, double initialValue) {
        AddState(hState, stateDotEquationProvider,  ConstantFunction.FromValue(initialValue));
    }
    public void AddState(HandleLinearTerm hState, SingleEquationProvider singleStateDotEquationProvider, MultiParameterFunction initialValueProvider) {
        SingleEquationProviderWrapper wrapper = new SingleEquationProviderWrapper(singleStateDotEquationProvider);
        AddState(hState, wrapper.Handler, initialValueProvider);
    }
    public void AddState(HandleLinearTerm hState, SingleEquationProvider singleStateDotEquationProvider, double initialValue) {
        AddState(hState, singleStateDotEquationProvider, ConstantFunction.FromValue(initialValue));
    }
    public void AddState(HandleLinearTerm hState, LinearSystemProvider singleStateDotLinSysProvider, MultiParameterFunction initialValueProvider) {
        LinearSystemProviderWrapper wrapper = new LinearSystemProviderWrapper(singleStateDotLinSysProvider);
        AddState(hState, wrapper.Handler, initialValueProvider);
    }
    public void AddState(HandleLinearTerm hState, LinearSystemProvider singleStateDotLinSysProvider, double initialValue) {
        AddState(hState, singleStateDotLinSysProvider, ConstantFunction.FromValue(initialValue));
    }
    /// <summary>
    /// Appends a further provider with no checks; its equations follow the earlier ones in
    /// RetrieveEquations. The cast throws InvalidCastException when the handle is not a state.
    /// </summary>
    public void AddStateEquation(HandleLinearTerm hState, EquationProvider stateDotEquationProvider) {
        State term = (State)this.GetTerm(hState.Index);
        term.AddEquationProvider(stateDotEquationProvider);
    }
    public void AddStateEquation(HandleLinearTerm hState, SingleEquationProvider singleStateDotEquationProvider) {
        SingleEquationProviderWrapper wrapper = new SingleEquationProviderWrapper(singleStateDotEquationProvider);
        AddStateEquation(hState, wrapper.Handler);
    }
    public void AddStateEquation(HandleLinearTerm hState, LinearSystemProvider singleStateDotLinSysProvider) {
        LinearSystemProviderWrapper wrapper = new LinearSystemProviderWrapper(singleStateDotLinSysProvider);
        AddStateEquation(hState, wrapper.Handler);
    }

    #region SingleProviders and LinearSystem
    /// <summary>
    /// Adapts a single-equation provider to the array-returning EquationProvider shape.
    /// </summary>
    private class SingleEquationProviderWrapper {
        private SingleEquationProvider m_equationSetProvider;
        /// <summary>
        /// One array reused for every call, so each call overwrites the previous result.
        /// </summary>
        private LinearEquation[] retVal = new LinearEquation[1];
        internal SingleEquationProviderWrapper(SingleEquationProvider equationSetProvider) {
            m_equationSetProvider = equationSetProvider;
        }
        private LinearEquation[] GetEquationSet(double[] parameters) {
            LinearEquation eqn = m_equationSetProvider(parameters);
            retVal[0] = eqn;
            return retVal;
        }
        
        /// <summary>
        /// Each read creates a new delegate, but all of them share this wrapper and its array.
        /// </summary>
        internal EquationProvider Handler {
            get {
                return new EquationProvider(GetEquationSet);
            }
        }
    }
    /// <summary>
    /// Adapts a provider of a LinearSystem into a provider of one LinearEquation, making a new
    /// LinearEquation on each call.
    /// </summary>
    private class LinearSystemProviderWrapper {
        private LinearSystemProvider m_linSysProvider;
        internal LinearSystemProviderWrapper(LinearSystemProvider linSysProvider) {
            m_linSysProvider = linSysProvider;
        }
        private LinearEquation GetEquation(double[] parameters) {
            LinearSystem linSys = m_linSysProvider(parameters);
            return new LinearEquation(linSys);
        }
        
        internal SingleEquationProvider Handler {
            get {
                return new SingleEquationProvider(GetEquation);
            }
        }
    }
    #endregion
    #endregion
    
    #region Function objects
    /// <summary>
    /// Holds a fixed value and exposes it as a MultiParameterFunction that ignores its parameters.
    /// </summary>
    private class ConstantFunction {
        private readonly double Value;
        
        internal ConstantFunction(double value) {
            Value = value;
        }
        private double Evaluate(double[] parameters) {
            return Value;
        }
        
        /// <summary>
        /// Null gives a null function, which the hState-based AddState treats as keeping the
        /// existing initial value.
        /// </summary>
        internal static MultiParameterFunction FromValue(double? value) {
            if (value == null) {
                return null;
            } else {
                ConstantFunction const_ = new ConstantFunction(value.Value);
                return new MultiParameterFunction(const_.Evaluate);
            }
        }
        
        /// <summary>
        /// Detects functions made by FromValue with the value 0; null and any other function give
        /// false.
        /// </summary>
        internal static bool IsConstantZero(MultiParameterFunction fn) {
            if (fn == null) {
                return false;
            }
            // The delegate's Target is the ConstantFunction instance that FromValue bound it to,
            // so other kinds of functions fail this cast.
            ConstantFunction cf = fn.Target as ConstantFunction;
            if (cf == null) {
                return false;
            }
            return (cf.Value == 0.0);
        }
    }
    #endregion
}
}
