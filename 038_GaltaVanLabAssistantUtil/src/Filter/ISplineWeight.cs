namespace GaltaVan.LabAssistant.Util.Filter {
    /// <summary>
    /// This is a common parent to all spline weight functions.
    /// </summary>
    public interface ISplineWeight {
        int NumPoints { get; }
        /// <summary>
        /// index runs from 0 to NumPoints - 1.
        /// </summary>
        double GetWeight(double x, int index);
        double GetDWeightDX(double x, int index);
    };
}
