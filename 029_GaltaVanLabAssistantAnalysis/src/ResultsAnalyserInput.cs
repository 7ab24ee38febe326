namespace GaltaVan.LabAssistant.Analysis {
    /// <summary>
    /// What an analyser needs to start. The client's analysis menu knows two kinds: Table, the
    /// analysers that run on the active results document, and NoInput, those whose own dialog
    /// chooses their data. The other names are those that the analysers give for either kind.
    /// </summary>
    public enum ResultsAnalyserInput {
        /// <summary>
        /// Runs on the active results document.
        /// </summary>
        Table,
        /// <summary>
        /// Needs no results document: the analysis chooses or enters its own data.
        /// </summary>
        NoInput,

        ResultFile = Table,
        AutoSelect = Table,

        None = NoInput,
        File = NoInput,
        Result = NoInput,
        Calorimetry = NoInput,
        AmpouleSignal = NoInput,
        ValueChosen = NoInput,
        TableOrScalar = NoInput
    }
}
