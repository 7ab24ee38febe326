using GaltaVan.Util.Mathematics;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Util.HugeHistory
{
}
