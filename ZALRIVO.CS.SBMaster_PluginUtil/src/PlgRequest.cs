using ZALRIVO.CS.SBUtils;

namespace ZALRIVO.CS.SBMaster_PluginUtil
{
}
