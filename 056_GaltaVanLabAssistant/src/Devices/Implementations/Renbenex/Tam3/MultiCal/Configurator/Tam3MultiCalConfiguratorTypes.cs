/*
 * Models mini calorimeter hardware for configuration: a lookup of serial numbers by hardware id, a
 * unit that pairs an optional serial number and slot with its AD numbers and turns them into
 * hardware ids, and the grouping codes.
 */
using System;
using GaltaVan.LabAssistant.TAM3Communication;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator
{
    public interface IMiniCalSNDatabase
    {
        int? GetCalorimeterSN(MiniCalHardwareId id);
        int? GetADSN(MiniCalHardwareId id);
    }

    [Serializable]
    public class MiniCalUnitOfADs
    {
        public readonly int? SN;
        public readonly int Slot;

        private readonly int[] m_ads;

        public MiniCalUnitOfADs(int? sn, int slot)
        {
            this.SN = sn;
            this.Slot = slot;
            
            // With a serial number the unit gets ADs 1 to 12; without one it gets none, so
            // ToIdList then returns an empty list.
            m_ads = new int[sn.HasValue ? 12 : 0];

            for (int i = 0; i < m_ads.Length; i++)
                m_ads[i] = i + 1;
        }

        public MiniCalUnitOfADs(int? sn, int slot, int[] ads)
        {
            this.SN = sn;
            this.Slot = slot;

            // The copy keeps later changes to the caller's array out of the unit; each AD must be
            // at least 1, but duplicates and order are not checked.
            m_ads = (int[])ads.Clone();

            foreach (int a in m_ads)
                if (a <= 0)
                    throw new ArgumentException("AD must be greater or equal to 1.", "ads");
        }

        public int Count
        {
            get { return m_ads.Length; }
        }

        public int this[int index]
        {
            get { return m_ads[index]; }
        }

        public MiniCalHardwareIdList ToIdList()
        {
            MiniCalHardwareId[] ids = new MiniCalHardwareId[this.Count];

            for (int i = 0; i < ids.Length; i++)
                ids[i] = new MiniCalHardwareId(SN.Value, m_ads[i]);

            return new MiniCalHardwareIdList(ids);
        }
    }

    /// <summary>
    /// Aliases share values, e.g. Group6, Minical6x4 and SIX all equal _6 (2), so compare values,
    /// not names.
    /// </summary>
    public enum MiniCalGrouping { Unknown, _3, _6, _24, _48,
        // The TAM4 server's names, and its groupings of three-channel units
        LEGACY = Unknown, SixChannel = _6, CompactFourUnits = _48, Quad3_Config1 = 5, Quad3_Config2 = 6, AC = 7, ABC = 8,
        // The client's names, by the number of channels of a device (the configurator's group
        // sizes, the signal layouts, the six-channel palettes)
        None = Unknown,
        One = _3, Unit = _3, Group3 = _3, PolarMini = _3, Minical3x20 = _3,
        UnitHalf = _6, Group6 = _6, Polar6 = _6, Minical6x4 = _6, MiniCal_IN59_32 = _6, SIX = _6, SIX_PLUS_TWO = _6,
        SixChAB = _6, SixChASingle = _6, SixChBSingle = _6, Ch3a3b = _6, ThreeXTc6 = _6,
        TwoUnits = _24, MC24 = _24, MiniCal_GR28_10_A = _24,
        FourUnits = _48, MC48 = _48, MiniCal_GR50_10_A = _48 }
}
