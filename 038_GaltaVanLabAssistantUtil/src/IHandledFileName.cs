/*
 * Disposable holder of a file name, exposed read-only through Filename.
 */
using System;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Util.HugeHistory;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util {
	public interface IHandledFileName : IDisposable {
		string Filename { get; }
	}
}
