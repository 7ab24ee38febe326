/*
 * Supplies a disposable scope; callers wrap their work in EnterContext inside a using block.
 */
using System;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public interface IContextSwitcher
    {
        IDisposable EnterContext();
    }
}
