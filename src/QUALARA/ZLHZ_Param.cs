/*
 * Carries two feature layers, GXGCTBLayer and JCCZCLayer, as settable properties with no logic of
 * its own.
 */
using ESRI.ArcGIS.Carto;

namespace QUALARA
{
    /// <summary>
    /// 增量调整接收参数类对象
    /// </summary>
    public class ZLHZ_Param
    {
        public IFeatureLayer GXGCTBLayer { get; set; }


        public IFeatureLayer JCCZCLayer { get; set; }
    }

}
