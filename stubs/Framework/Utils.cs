// Working replacement of the outside framework's KGIS.Framework.Utils, written from its callers:
// only the members QUALARA and GPHelper call.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace KGIS.Framework.Utils
{
    /// <summary>Debug log appended to Debug.log in the program's folder; never to standard output, which GPHelper's caller reads.</summary>
    public static class LogAPI
    {
        private static readonly object m_Lock = new object();

        public static void Debug(string pMessage)
        {
            lock (m_Lock)
            {
                File.AppendAllText(Path.Combine(SysAppPath.GetCurrentAppPath(), "Debug.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + pMessage + Environment.NewLine, Encoding.UTF8);
            }
        }

        public static void Debug(Exception pException)
        {
            Debug(pException.ToString());
        }
    }

    public static class SerializeAPI
    {
        public static string SerializeToXML<T>(T pObject)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(pObject.GetType()).Serialize(writer, pObject);
                return writer.ToString();
            }
        }

        /// <summary>The object the XML holds, or the type's default when the XML does not hold one.</summary>
        public static T DeserializeToObject<T>(string pXml)
        {
            try
            {
                using (StringReader reader = new StringReader(pXml))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (InvalidOperationException ex)
            {
                LogAPI.Debug(ex);
                return default(T);
            }
        }
    }

    public static class SysAppPath
    {
        /// <summary>The program's folder, with a trailing separator.</summary>
        public static string GetCurrentAppPath()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }
    }

    /// <summary>A dictionary entry of Sys_DicDetail.</summary>
    public class DataDicTionary
    {
        public string CODE { get; set; }
        public string NAME { get; set; }
    }
}

namespace KGIS.Framework.Utils.ExtensionMethod
{
    public static class ExtendMethd
    {
        /// <summary>The trimmed text of a value; "" for null and DBNull.</summary>
        public static string ToTrim(this object pValue)
        {
            return pValue == null || pValue == DBNull.Value ? string.Empty : pValue.ToString().Trim();
        }

        /// <summary>The value as a number (0 when it is none), rounded to pDigits places when they are given.</summary>
        public static double ToDouble(this object pValue, int pDigits = -1)
        {
            double result;
            try
            {
                result = Convert.ToDouble(pValue is string text ? text.Trim() : pValue);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                result = 0;
            }
            return pDigits < 0 ? result : Math.Round(result, pDigits);
        }

        /// <summary>The value as a whole number (the nearest one); 0 when it is none.</summary>
        public static int ToInt(this object pValue)
        {
            try
            {
                return Convert.ToInt32(pValue is string text ? (object)ToDouble(text) : pValue);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return 0;
            }
        }

        /// <summary>One T per row, each property filled from the column of its name.</summary>
        public static List<T> ToList<T>(this DataTable pTable) where T : new()
        {
            List<T> list = new List<T>();
            foreach (DataRow row in pTable.Rows)
            {
                T item = new T();
                foreach (PropertyInfo property in typeof(T).GetProperties())
                {
                    int column = pTable.Columns.IndexOf(property.Name);
                    if (column == -1 || row[column] == DBNull.Value) continue;
                    property.SetValue(item, Convert.ChangeType(row[column], property.PropertyType));
                }
                list.Add(item);
            }
            return list;
        }
    }
}
