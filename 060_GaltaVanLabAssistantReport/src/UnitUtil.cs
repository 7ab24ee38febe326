/*
 * Converts lengths to millimetres, going through inches where needed; fromMM returns its input
 * unchanged.
 */
namespace GaltaVan.LabAssistant.Report
{
    public class UnitUtil
    {
        public static double fromMM(double mm)
        {
            return mm;
        }

        /// <summary>
        /// 72 points make an inch, so 72 points give 25.4 mm.
        /// </summary>
        public static double fromPoint(double points)
        {
            return fromMM(points * 25.4 / 72);
        }

        public static double fromTwip(double twips)
        {
            return fromInch(twips / 1440);
        }

        public static double fromCM(double cm)
        {
            return fromMM(cm * 10);
        }

        public static double fromInch(double inch)
        {
            return fromMM(inch * 25.4);
        }

        public static double fromPixels(double pixels)
        {
            // 96 pixels count as one inch, so 96 pixels give 25.4 mm.
            return fromInch(pixels / 96);
        }
    }
}
