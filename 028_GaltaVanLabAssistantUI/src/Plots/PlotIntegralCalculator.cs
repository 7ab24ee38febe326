/*
 * Defines five plot calculators that all open the same interactive integrator and differ only in
 * the IntegrationType they pass, their icon, their resource keys and their priority. Each
 * CreateMode call builds a new InteractiveIntegratorMode for the given plot container and control.
 * All five report the category "integrate", and their priorities run from 301 to 305 in the order
 * they are declared here.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using GaltaVan.Core;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.UI.Plots {
    public class PlotIntegralCalculator : IPlotCalculator {
        #region IPlotCalculator Members

        public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
            // Plain integration of a single curve.
            return new InteractiveIntegratorMode(plotContainer, control, IntegrationType.Single);
        }

        public Image ToolImage {
            // The bitmap is loaded from an embedded resource on every get, looked up relative to
            // this class's type.
            get { return ImageLoader.loadBitmapFromResource(typeof(PlotIntegralCalculator), "integrate_sm.bmp", true); }
        }

        public string Name {
            get { return LabAssistantResources.GetDefaultString("integrate"); }
        }

        public string Description {
            get { return LabAssistantResources.GetDefaultString("pi_integrateDescr"); }
        }

        public string Category {
            // The category is a fixed key, not a localized string, and is shared by all five
            // calculators.
            get { return "integrate"; }
        }

        public int Priority {
            get { return 301; }
        }

        #endregion
    }

    public class PlotBaselinedIntegralCalculator : IPlotCalculator {
        #region IPlotCalculator Members

        public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
            // Same integrator, but the area is taken against a baseline.
            return new InteractiveIntegratorMode(plotContainer, control, IntegrationType.BaselinedSingle);
        }

        public Image ToolImage {
            // The resource lookup is anchored on PlotIntegralCalculator's type, not this class.
            get { return ImageLoader.loadBitmapFromResource(typeof(PlotIntegralCalculator), "integratebl_sm.bmp", true); }
        }

        public string Name {
            get { return LabAssistantResources.GetDefaultString("integrateAgainstBaseline"); }
        }

        public string Description {
            get { return LabAssistantResources.GetDefaultString("pi_integrateBLDescr"); }
        }

        public string Category {
            get { return "integrate"; }
        }

        public int Priority {
            get { return 302; }
        }

        #endregion
    }

    public class PlotDoubleIntegralCalculator : IPlotCalculator {
        #region IPlotCalculator Members

        public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
            // Double mode integrates between two curves.
            return new InteractiveIntegratorMode(plotContainer, control, IntegrationType.Double);
        }

        public Image ToolImage {
            get { return ImageLoader.loadBitmapFromResource(typeof(PlotIntegralCalculator), "integratetwo_sm.bmp", true); }
        }

        public string Name {
            get { return LabAssistantResources.GetDefaultString("integrateTwoCurves"); }
        }

        public string Description {
            get { return LabAssistantResources.GetDefaultString("pi_integrateTwoDescr"); }
        }

        public string Category {
            get { return "integrate"; }
        }

        public int Priority {
            get { return 303; }
        }

        #endregion
    }

    public class PlotIntegralBaselineIntegralCalculator : IPlotCalculator {

        #region IPlotCalculator Members

        public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
            // Integrates against an integral baseline. Unlike the others, it loads its icon
            // relative to its own type.
            return new InteractiveIntegratorMode(plotContainer, control, IntegrationType.IntegralBaseline);
        }

        public Image ToolImage {
            get { return ImageLoader.loadBitmapFromResource(typeof(PlotIntegralBaselineIntegralCalculator), "integratebaselineintegral_sm.bmp", true); }
        }

        public string Name {
            get { return LabAssistantResources.GetDefaultString("integrateAgainstIntegral"); }
        }

        public string Description {
            get { return LabAssistantResources.GetDefaultString("pi_integrateAgainstIntegralDescr"); }
        }

        public string Category {
            get { return "integrate"; }
        }

        public int Priority {
            get { return 304; }
        }

        #endregion
    }

    public class PlotFitIntegralCalculator : IPlotCalculator {

        #region IPlotCalculator Members

        public IUIMode CreateMode(IPlotContainer plotContainer, Control control) {
            // Integrates against a fitted curve.
            return new InteractiveIntegratorMode(plotContainer, control, IntegrationType.Fit);
        }

        public Image ToolImage {
            // Uses the same bitmap as the baselined calculator.
            get { return ImageLoader.loadBitmapFromResource(typeof(PlotIntegralCalculator), "integratebl_sm.bmp", true); }
        }

        public string Name {
            get { return LabAssistantResources.GetDefaultString("integrateAgainstFit"); }
        }

        public string Description {
            get { return LabAssistantResources.GetDefaultString("pi_integrateAgainstFitDescr"); }
        }

        public string Category {
            get { return "integrate"; }
        }

        public int Priority {
            // 305 is the highest of the five priorities in this file.
            get { return 305; }
        }

        #endregion
    }
}
