/*
 * Builds one log4net XML configuration in memory, adds elements for each named log, and applies
 * the whole configuration to a single named log4net repository. GetInstance returns the one
 * object, whose private constructor creates the document skeleton and keeps its log4net node in a
 * field. Each AddLogEntry call skips a name it has already seen. Otherwise it appends one appender
 * and four logger elements, all built by helpers from the shared document, and then configures the
 * repository. Because the node keeps growing, each call applies every log added so far, not just
 * the new one.
 */
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Ralvelix.RenraTec;
using App.Logging;
using ResourceStrings;

namespace SecsLogging
{
    sealed class SecsLogConfigurator
    {

        /// <summary>
        /// Owns every node the helpers create. XmlNode.AppendChild rejects nodes made by a
        /// different XmlDocument, so all elements and attributes must come from this instance.
        /// </summary>
        XmlDocument document; //!< xml文档
        /// <summary>
        /// Collects the elements of every log and is passed whole to XmlConfigurator on each call.
        /// </summary>
        XmlElement log4netNode; //!< log4net配置结点
        /// <summary>
        /// Names already added, used only as a duplicate guard. Entries are never removed.
        /// </summary>
        List<string> logNames; //!< 已有的log添加到列表中
        /// <summary>
        /// Lazy's default thread-safe mode runs the constructor at most once, even under concurrent
        /// first access.
        /// </summary>
        static readonly Lazy<SecsLogConfigurator> instance = new Lazy<SecsLogConfigurator>(() => new SecsLogConfigurator()); //!< 单例

        /// <summary>获取单例对象</summary>
        /// <returns>单例对象示例</returns>
        public static SecsLogConfigurator GetInstance()
        {
            // The first access builds the document skeleton through the private constructor.
            return instance.Value;
        }
        /// <summary>
        /// 增加log
        /// </summary>
        /// <param name="settings">log配置信息</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void AddLogEntry(LogSettings settings)
        {
            // Names are compared case-sensitively. Each log is added to the shared log4net node
            // only once, so a repeated name leaves the node and the repository unchanged. Calls
            // run one at a time, so ports opened at once never both create the repository.
            if (logNames.Contains(settings.Name))
                return;
            else
                logNames.Add(settings.Name);

            // Five elements are added per log. The four logger names are settings.Name plus the
            // suffixes that CreateAppender also writes as param values. For example, "Port1" gives
            // "Port1StringToMatch", "Port1DenyOnMatch", "Port1ConvertTo" and "Port1AcceptOnMatch".
            log4netNode.AppendChild(CreateAppender(settings.Name, settings.GetLogDirectory(), GetLevelName(settings.GetLogLevel()))); 
            log4netNode.AppendChild(CreateSecsILogger(settings.Name, settings.GetLogDirectory()));
            log4netNode.AppendChild(CreateSecsIILogger(settings.Name, settings.GetLogDirectory()));
            log4netNode.AppendChild(CreateDebugLogger(settings.Name, settings.GetLogDirectory(), settings.GetLogLevel()));
            log4netNode.AppendChild(CreateErrorLogger(settings.Name, settings.GetLogDirectory()));

            // Finds the repository by name among those log4net already holds, so it is created
            // only on first use.
            var repos = LogManager.GetAllRepositories();
            var repo = repos.FirstOrDefault(r => r.Name == "RenraTec");

            // The first call creates and configures the repository. Later calls configure the
            // existing one again with the full accumulated node, so earlier logs' elements are
            // applied each time.
            if (repo == null)
                XmlConfigurator.Configure(LogManager.CreateRepository("RenraTec"), log4netNode);
            else
                XmlConfigurator.Configure(LogManager.GetRepository("RenraTec"), log4netNode);
        }
        /// <summary>
        /// 返回称为字符串的日志级别
        /// </summary>
        /// <param name="level">日志级别枚举</param>
        /// <returns>枚举代表的字符串</returns>
        string GetLevelName(eLOG_LEVEL level)
        {
            // Maps the four named levels to their own text. Any other value falls back to "SECSI".
            if (level == eLOG_LEVEL.ERROR)
                return "ERROR";
            else if (level == eLOG_LEVEL.SECSII)
                return "SECSII";
            else if (level == eLOG_LEVEL.SECSI)
                return "SECSI";
            else if (level == eLOG_LEVEL.DEBUG)
                return "DEBUG";
            else
                return "SECSI";
        }
        /// <summary>私有化构造函数</summary>
        SecsLogConfigurator()
        {
            // Produces <configuration><log4net><root><level
            // value="DEBUG"/></root></log4net></configuration> after the declaration. The empty
            // standalone argument leaves that attribute out.
            logNames = new List<string>();
            document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-8", ""));
            XmlElement configuration = document.CreateElement("configuration");
            document.AppendChild(configuration);

            // Kept in a field so every later log's elements land under this node, after the root
            // element.
            log4netNode = document.CreateElement("log4net");
            configuration.AppendChild(log4netNode);
            XmlElement e2 = document.CreateElement("root");
            XmlElement e3 = document.CreateElement("level");
            XmlAttribute attr = document.CreateAttribute("value");
            attr.Value = "DEBUG";
            e3.Attributes.Append(attr);
            e2.AppendChild(e3);
            log4netNode.AppendChild(e2);

        }
       
        /// <summary>
        /// 返回一个log4net格式的XMLElement结点
        /// </summary>
        /// <param name="name">log名字</param>
        /// <param name="path">log路径</param>
        /// <param name="level">log日志级别</param>
        /// <returns>log4net格式的XMLElement结点</returns>
        private XmlElement CreateAppender(string name, string path, string level)
        {
            // One appender per log, named exactly settings.Name.
            XmlElement e1 = document.CreateElement("appender");
            e1.Attributes.Append(CreateAttribute("name", name));
            
            XmlElement e1_0 = document.CreateElement("filter");
            e1_0.Attributes.Append(CreateAttribute("value", "log4net.Filter.StringMatchFilter"));
            e1.AppendChild(e1_0);

            // The param values repeat the four logger names that the Create*Logger methods build,
            // in the same order.
            e1.AppendChild(CreateParamElement(name + "StringToMatch"));
            e1.AppendChild(CreateParamElement(name + "DenyOnMatch"));
            e1.AppendChild(CreateParamElement(name + "ConvertTo"));
            e1.AppendChild(CreateParamElement(name + "AcceptOnMatch"));

            // Holds the level text from GetLevelName in its value attribute, e.g. "DEBUG" when the
            // log level is DEBUG.
            XmlElement e1_1 = document.CreateElement("file");
            e1_1.Attributes.Append(CreateAttribute("value", level));
            e1.AppendChild(e1_1);
            
            return e1;
        }
        /// <summary>
        /// 返回log4net定义一个结点
        /// </summary>
        /// <param name="name">log名字</param>
        /// <param name="path">log路径</param>
        /// <returns>返回log4net格式的XMLElement结点</returns>
        private XmlElement CreateSecsILogger(string name, string path)
        {
            // additivity is set here and again inside AddLoggerRules. The same holds for the other
            // three logger builders.
            XmlElement e2 = document.CreateElement("logger");
            e2.Attributes.Append(CreateAttribute("name", name + "StringToMatch"));
            e2.Attributes.Append(CreateAttribute("additivity", "false"));
            
            // For a directory "D:\Logs" this becomes "D:\Logs\SECSI_Log", with "SECSI" passed as
            // both pattern and level.
            AddLoggerRules(e2, Path.Combine(path, "SECSI_Log"), "SECSI", "SECSI");
            return e2;
        }
        /// <summary>
        /// 返回log4net定义一个结点
        /// </summary>
        /// <param name="name">log名字</param>
        /// <param name="path">log路径</param>
        /// <returns>返回log4net格式的XMLElement结点</returns>
        private XmlElement CreateSecsIILogger(string name, string path)
        {
            XmlElement e2 = document.CreateElement("logger");
            e2.Attributes.Append(CreateAttribute("name", name + "DenyOnMatch"));
            e2.Attributes.Append(CreateAttribute("additivity", "false"));
            
            // Same shape as the SECSI logger, using the "SECSII_Log" subfolder and "SECSII" text.
            AddLoggerRules(e2, Path.Combine(path, "SECSII_Log"), "SECSII", "SECSII");
            return e2;
        }
        /// <summary>
        /// 返回log4net定义一个结点
        /// </summary>
        /// <param name="name">log名字</param>
        /// <param name="path">log路径</param>
        /// <param name="level">log日志级别</param>
        /// <returns>返回log4net格式的XMLElement结点</returns>
        private XmlElement CreateDebugLogger(string name, string path, eLOG_LEVEL level)
        {
            XmlElement e2 = document.CreateElement("logger");
            e2.Attributes.Append(CreateAttribute("name", name + "ConvertTo"));
            e2.Attributes.Append(CreateAttribute("additivity", "false"));
            // The level argument is always "DEBUG" and the folder is always "DEBUG". Only the
            // pattern changes: "ERROR" when the log's level is DEBUG, and "DEBUG" for any other
            // level.
            if(level == eLOG_LEVEL.DEBUG)
                AddLoggerRules(e2, Path.Combine(path, "DEBUG"), "ERROR", "DEBUG");
            else
                AddLoggerRules(e2, Path.Combine(path, "DEBUG"), "DEBUG", "DEBUG");
            
            return e2;
        }
      
        /// <summary>
        /// 返回log4net定义一个结点
        /// </summary>
        /// <param name="name">log名字</param>
        /// <param name="path">log路径</param>
        /// <returns>返回log4net格式的XMLElement结点</returns>
        private XmlElement CreateErrorLogger(string name, string path)
        {
            XmlElement e2 = document.CreateElement("logger");
            e2.Attributes.Append(CreateAttribute("name", name + "AcceptOnMatch"));
            e2.Attributes.Append(CreateAttribute("additivity", "false"));
            
            // Error entries go to an "ERROR" subfolder, with "ERROR" as both pattern and level.
            AddLoggerRules(e2, Path.Combine(path, "ERROR"), "ERROR", "ERROR");
            return e2;
        }
        /// <summary>
        /// 增加log规则
        /// </summary>
        /// <param name="element">log结点</param>
        /// <param name="path">log路径</param>
        /// <param name="pattern">log日志级别</param>
        /// <param name="level">log日志级别</param>
        void AddLoggerRules(XmlElement element, string path, string pattern, string level)
        {
            // XmlAttributeCollection.Append replaces an attribute that has the same name, so the
            // element keeps a single additivity="false".
            XmlAttribute attribute = document.CreateAttribute("additivity");
            attribute.Value = "false";
            element.Attributes.Append(attribute);

            element.AppendChild(CreateNameValueElement("appender-ref", path));
            element.AppendChild(CreateNameValueElement("filter", ""));
            element.AppendChild(CreateNameValueElement("type", "log4net.Filter.StringMatchFilter"));
            // These values are looked up from the string table by their numeric ids.
            element.AppendChild(CreateNameValueElement("param", StringTable.GetString(18884)));
            element.AppendChild(CreateNameValueElement("name", "LevelToMatch"));
            element.AppendChild(CreateNameValueElement("value", StringTable.GetString(19012)));

            // The layout carries the level and pattern text as the values of its two children. The
            // first child's name comes from the string table.
            XmlElement e1_0 = document.CreateElement("layout");
            e1_0.Attributes.Append(CreateAttribute("additivity", "log4net.Layout.PatternLayout"));
            e1_0.AppendChild(CreateNameValueElement(StringTable.GetString(19106), level));
            e1_0.AppendChild(CreateNameValueElement("conversionPattern", pattern));
            element.AppendChild(e1_0);

            // Both the element name and the attribute value of this last child come from the
            // string table.
            XmlElement e1_1 = document.CreateElement(StringTable.GetString(19146));
            e1_1.Attributes.Append(CreateAttribute("additivity", StringTable.GetString(19162)));
            e1_1.AppendChild(CreateNameValueElement(StringTable.GetString(19238), StringTable.GetString(19276)));
            element.AppendChild(e1_1);
        }
        /// <summary>
        /// 配置节点
        /// </summary>
        /// <param name="name">节点名词</param>
        /// <param name="value">配置具体的值</param>
        /// <returns>配置节点</returns>
        private XmlElement CreateNameValueElement(string name, string value)
        {
            // The element is named "file" whatever the name argument is. That argument is stored
            // only in the name attribute.
            XmlElement e1_1 = document.CreateElement("file");
            XmlAttribute attr1 = document.CreateAttribute("name");
            attr1.Value = name;
            XmlAttribute attr2 = document.CreateAttribute("value");
            attr2.Value = value;
            e1_1.Attributes.Append(attr1);
            e1_1.Attributes.Append(attr2);
            return e1_1;
        }
        /// <summary>
        /// 返回xml的attribute节点包括名词和内容
        /// </summary>
        /// <param name="name">attribute名称</param>
        /// <param name="value">attribute的值</param>
        /// <returns>返回xml的attribute节点</returns>
        XmlAttribute CreateAttribute(string name, string value)
        {
            // The attribute is created from the shared document so it can be attached to that
            // document's elements.
            XmlAttribute attribute = document.CreateAttribute(name);
            attribute.Value = value;
            return attribute;
        }
        /// <summary>
        /// 返回节点
        /// </summary>
        /// <param name="value">节点的value内容</param>
        /// <returns>返回节点</returns>
        XmlElement CreateParamElement(string value)
        {
            // A bare param element carrying only a value attribute. CreateAppender uses it to list
            // the logger names.
            XmlElement e = document.CreateElement("param");
            e.Attributes.Append(CreateAttribute("value", value));
            return e;
        }
    }
}
