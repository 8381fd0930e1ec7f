// Stand-in for the maker's utility library: a policy file and how it is put on the blackboard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Belrabex.Utilities.BlackBoard;
using log4net;

namespace Belrabex.Utilities.Policy
{
    /// <summary>
    /// Policy settings, read from UTF-8 XML such as
    /// <c>&lt;policy&gt;&lt;setting key="ScanInterval" value="1800000" groups="staff,admins" /&gt;&lt;/policy&gt;</c>.
    /// A setting without groups applies to everybody, one with groups to members of any of them.
    /// </summary>
    public class Policy
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Policy));

        private static readonly Lazy<Dictionary<string, PolicyKey>> PolicyKeysByName = new Lazy<Dictionary<string, PolicyKey>>(FindPolicyKeys);

        private readonly List<Setting> _settings;

        private Policy(List<Setting> settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Reads the policy XML; the second argument is not used. Malformed XML throws <see cref="XmlException"/>,
        /// another root element <see cref="FormatException"/>.
        /// </summary>
        public static Policy FromBytes(byte[] data, object unknown)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            var document = new XmlDocument {XmlResolver = null};
            using (var stream = new MemoryStream(data))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings {DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null}))
            {
                document.Load(reader);
            }

            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != "policy")
            {
                throw new FormatException("The policy document has no <policy> root element");
            }

            var settings = new List<Setting>();
            foreach (XmlElement element in root.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "setting"))
            {
                XmlAttribute key = element.Attributes["key"];
                XmlAttribute value = element.Attributes["value"];
                if (key == null || string.IsNullOrEmpty(key.Value) || value == null)
                {
                    Log.WarnFormat("Skipping a policy setting without key or value: {0}", element.OuterXml);
                    continue;
                }

                XmlAttribute groups = element.Attributes["groups"];
                settings.Add(new Setting(key.Value, value.Value, groups == null ? new List<string>() : SplitGroups(groups.Value)));
            }

            return new Policy(settings);
        }

        /// <summary>
        /// Puts the value of every setting that applies to the given groups on the blackboard, as the
        /// Policy aspect of its key; when several name one key the last wins. A key whose settings here
        /// apply to none of the groups loses a Policy value put there earlier.
        /// </summary>
        public void Apply(IBlackBoard blackBoard, List<string> userGroups)
        {
            if (blackBoard == null)
            {
                throw new ArgumentNullException("blackBoard");
            }

            var groups = new HashSet<string>(userGroups ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var values = new Dictionary<PolicyKey, object>();
            var withdrawn = new List<PolicyKey>();
            foreach (Setting setting in _settings)
            {
                PolicyKey key;
                if (!PolicyKeysByName.Value.TryGetValue(setting.Key, out key))
                {
                    Log.WarnFormat("Skipping the unknown policy setting {0}", setting.Key);
                    continue;
                }

                if (setting.Groups.Count > 0 && !setting.Groups.Any(groups.Contains))
                {
                    if (!withdrawn.Contains(key))
                    {
                        withdrawn.Add(key);
                    }
                    continue;
                }

                Type type = key.DefaultValue != null ? key.DefaultValue.GetType() : typeof(string);
                try
                {
                    values[key] = PolicyValueConverter.Convert(type, setting.Value);
                }
                catch (InvalidCastException e)
                {
                    Log.Warn(string.Format("Skipping the policy setting {0}: its value is no {1}", setting.Key, type.Name), e);
                }
            }

            foreach (PolicyKey key in withdrawn.Where(k => !values.ContainsKey(k)))
            {
                BBKey aspect = key.PolicyAspect(PolicyAspect.Policy);
                object earlier;
                if (blackBoard.TryGetValue(aspect, out earlier))
                {
                    blackBoard.SetValue<object>(aspect, null);
                }
            }

            foreach (KeyValuePair<PolicyKey, object> value in values)
            {
                blackBoard.SetValue<object>(value.Key.PolicyAspect(PolicyAspect.Policy), value.Value);
            }
        }

        private static List<string> SplitGroups(string groups)
        {
            return groups.Split(',').Select(g => g.Trim()).Where(g => g.Length > 0).ToList();
        }

        private static Dictionary<string, PolicyKey> FindPolicyKeys()
        {
            var keys = new Dictionary<string, PolicyKey>(StringComparer.OrdinalIgnoreCase);
            foreach (FieldInfo field in typeof(CommonAlvelioData.BlackBoard.PolicyKeys).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var key = field.GetValue(null) as PolicyKey;
                if (key != null)
                {
                    keys[key.Name] = key;
                }
            }
            return keys;
        }

        private sealed class Setting
        {
            public Setting(string key, string value, List<string> groups)
            {
                Key = key;
                Value = value;
                Groups = groups;
            }

            public string Key { get; private set; }

            public string Value { get; private set; }

            public List<string> Groups { get; private set; }
        }
    }
}
