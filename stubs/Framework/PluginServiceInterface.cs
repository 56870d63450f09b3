// Working replacement of the outside framework's Kingo.PluginServiceInterface(.Model), written from
// its callers: only the members QUALARA calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;
using KGIS.Framework.Utils;

namespace Kingo.PluginServiceInterface
{
    public enum EnumProjType
    {
        城镇村 = 1,
        园地 = 2
    }

    /// <summary>The control areas (before and after the adjustment) the area balancing closes on.</summary>
    public class KZMJ
    {
        public double TZQ_LDMJ { get; set; }
        public double TZH_LDMJ { get; set; }
        public double TZQ_HDMJ { get; set; }
        public double TZH_HDMJ { get; set; }
    }

    public class ZLXXInfo
    {
    }

    public class LayerCfg
    {
        public string FcPath { get; set; }
        public string FcName { get; set; }
    }

    /// <summary>The project: its folder, code and databases. The project file is the XML of this class.</summary>
    public class ProjectInfo
    {
        public string ProjDir { get; set; }
        public string CODE { get; set; }
        public string BGDatabase { get; set; }
        public string ZLDatabase { get; set; }
        public string NMDatabase { get; set; }
        public string JCKPath { get; set; }
        public string TempData { get; set; }
        public KZMJ KZMJ { get; set; }
        public EnumProjType ProjType { get; set; }
        public ObservableCollection<ZLXXInfo> ListZLXXInfo { get; set; }

        /// <summary>Reads the project file; null when it holds no project.</summary>
        public static ProjectInfo OpenProject(string pPath)
        {
            return SerializeAPI.DeserializeToObject<ProjectInfo>(File.ReadAllText(pPath));
        }
    }
}

namespace Kingo.PluginServiceInterface.Model
{
    /// <summary>QUALARA's argument: the project and the steps to run.</summary>
    public class IDGParameter
    {
        public string StrProjInfo { get; set; }
        public ProjectInfo PrjInfo { get; set; }
        public bool ExeDLTB { get; set; }
        public bool ExeZLHZ { get; set; }

        [XmlIgnore]
        public Dictionary<string, decimal> KCXSDic { get; set; }
    }
}
