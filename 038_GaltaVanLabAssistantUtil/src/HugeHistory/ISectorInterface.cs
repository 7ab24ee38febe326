/*
 * Disposable sector-level storage that reads and writes fixed-size sectors by index. It has a
 * switch that enables writing and exposes the underlying stream.
 */
using System;
using System.IO;

namespace GaltaVan.LabAssistant.Util.HugeHistory {
    public interface ISectorInterface : IDisposable {
        byte[] ReadSector(int indexSector, int sectorSize);
        void WriteSector(int indexSector, byte[] data, int offset, int sectorSize);
        bool EnableWrite { get; set; }
        Stream Stream { get; }
    }
}
