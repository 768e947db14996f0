/*
 * Looks up MAP nodes in the map-info XML under GEN elements of model 7.0OV, selecting them by CMU
 * range, by map version or by latest delivery date. It also turns one version's checksum entries
 * into dictionaries keyed by card-relative file path. Both dictionary builders go through one
 * generic helper that reads common.MiXml and the tag-name set chosen by common.TagIndex. They
 * differ only in which tags they read and how each text is converted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace mapUpdate
{
    /// <summary>
    /// 地図情報XML(GetMapInfo)の参照
    /// </summary>
    public static class MapInfoXml
    {
        private const string XPATH_7GOV = "GEN[@model='7.0OV']/AREA/CMU";
        private const string XPATH_MAP = "/YEAR/QUARTER/MAP";

        /// <summary>
        /// 指定CMUで、配信日(MAP_DELIVERY_DATE)が yyyymmdd 以前の最新のMAPノード。無ければ null
        /// </summary>
        public static XmlNode getNewOrLimitDateMapNode7GOV(XmlDocument doc, string cmuRange, int yyyymmdd)
        {
            XmlNode ret = null;
            int retDate = 0;
            // Visits every MAP of the given CMU range, and each one must carry a MAP_DELIVERY_DATE
            // that DateTimeOffset can parse.
            foreach (XmlNode map in doc.DocumentElement.SelectNodes(XPATH_7GOV + "[@range='" + cmuRange + "']" + XPATH_MAP))
            {
                DateTimeOffset d = DateTimeOffset.Parse(map.SelectSingleNode("MAP_DELIVERY_DATE").InnerText, CultureInfo.InvariantCulture);
                // Packs the date into one comparable integer so that year, month and day compare
                // in that order; for example, month 4 and day 10 contribute 4*100 + 10 = 410 below
                // the year times 10000.
                int date = d.Year * 10000 + d.Month * 100 + d.Day;
                // Keeps the latest date that is not after the limit. Because of >=, a later node
                // in document order wins a tie. If no node qualifies, ret stays null and the log
                // shows 0 as the date.
                if (date <= yyyymmdd && date >= retDate)
                {
                    ret = map;
                    retDate = date;
                }
            }
            common.writeLog(common.ErrorLevel.Level3, string.Format("最新MAPノード cmu:{0} 期限:{1} 配信日:{2}", cmuRange, yyyymmdd, retDate));
            return ret;
        }

        /// <summary>
        /// 指定CMU・地図バージョンのMAPノード。無ければ null
        /// </summary>
        public static XmlNode getMapNode7GOV(XmlDocument doc, string cmuRange, string version)
        {
            // Returns the first MAP in that range whose MAP_VERSION text equals version exactly,
            // or null.
            return doc.DocumentElement.SelectSingleNode(XPATH_7GOV + "[@range='" + cmuRange + "']" + XPATH_MAP + "[MAP_VERSION='" + version + "']");
        }

        /// <summary>
        /// 地図ファイル(カードルートからの相対パス) → サイズ(SIZE, ALTERNATE_SIZE)
        /// </summary>
        public static Dictionary<string, List<long>> getDicMapFileInfo7G(string version)
        {
            return getDicMapFile(version, common.TAG_SIZE, common.TAG_ALTERNATE_SIZE, long.Parse);
        }

        /// <summary>
        /// 地図ファイル(カードルートからの相対パス) → MD5(CHECK_SUM_VALUE, ALTERNATE_CHECK_SUM_VALUE)
        /// </summary>
        public static Dictionary<string, List<string>> getDicMapFileInfoCheckSum7G(string version)
        {
            return getDicMapFile(version, common.TAG_CHECK_SUM_VALUE, common.TAG_ALTERNATE_CHECK_SUM_VALUE, s => s);
        }

        private static Dictionary<string, List<T>> getDicMapFile<T>(string version, string[] tag, string[] altTag, Func<string, T> conv)
        {
            // Reading MiXml before TagIndex matters because ti then picks the matching entry from
            // each parallel tag-name array below.
            XmlDocument doc = common.MiXml;     // 先に読込(TagIndexが決まる)
            int ti = common.TagIndex;
            // Unlike the range-filtered lookups, this takes the first MAP with the version under
            // any CMU range.
            XmlNode map = doc.DocumentElement.SelectSingleNode(XPATH_7GOV + XPATH_MAP + "[MAP_VERSION='" + version + "']");
            if (map == null)
            {
                throw new KeyNotFoundException("MAP_VERSION not found in map info:" + version);
            }
            Dictionary<string, List<T>> dic = new Dictionary<string, List<T>>();
            foreach (XmlNode c in map.SelectNodes(common.TAG_CHECK_SUM[ti]))
            {
                // The first list item is the primary value, whose tag must be present. A non-blank
                // alternate becomes the second item, so each list holds one or two values.
                List<T> values = new List<T> { conv(c.SelectSingleNode(tag[ti]).InnerText.Trim()) };
                XmlNode alt = c.SelectSingleNode(altTag[ti]);
                if (alt != null && alt.InnerText.Trim() != string.Empty)
                {
                    values.Add(conv(alt.InnerText.Trim()));
                }
                // Keys are trimmed and backslashes become forward slashes so they can be joined to
                // a card path. A repeated file name keeps the values of its last entry.
                dic[c.SelectSingleNode(common.TAG_FILE_NAME[ti]).InnerText.Trim().Replace("\\", "/")] = values;
            }
            return dic;
        }
    }
}
