using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace ExtendedPortalSystem
{
    internal static class ConfigBinding
    {
        // The configuration manager sorts each category by its own Order attribute
        // rather than by the order in which the entries were declared, so orders
        // count down within a portal's category (higher numbers are listed first).
        private static readonly Dictionary<string, int> NextOrder = new Dictionary<string, int>();

        /// <summary>
        /// Looked up once. Either may be null, and SetOrder tries the property, then the field, and
        /// does nothing if neither exists.
        /// </summary>
        private static readonly PropertyInfo OrderProperty =
            typeof(ConfigurationManagerAttributes).GetProperty("Order", BindingFlags.Instance | BindingFlags.Public);

        private static readonly FieldInfo OrderField =
            typeof(ConfigurationManagerAttributes).GetField("Order", BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Binds a configuration entry with its configuration manager attributes,
        /// listed in declaration order within its section.
        /// </summary>
        /// <param name="synchronizedSetting">Whether only admins may change the value.</param>
        /// <param name="customDrawer">A drawer for the configuration manager window, or null for the default widget.</param>
        internal static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, string description, bool synchronizedSetting = true, System.Action<ConfigEntryBase> customDrawer = null)
        {
            // IsAdminOnly follows synchronizedSetting, so only admins may change synced entries in the
            // manager window.
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes
            {
                IsAdminOnly = synchronizedSetting,
                IsAdvanced = false
            };
            SetOrder(attributes, NextOrderFor(section));
            if (customDrawer != null)
            {
                // Set by reflection, so a property or a public field of that name both work. It is
                // silently skipped if neither exists.
                SetMember(attributes, "CustomDrawer", customDrawer);
            }
            return config.Bind<T>(section, key, value, new ConfigDescription(description, null, attributes));
        }

        private static int NextOrderFor(string section)
        {
            // The counter is kept per section name for the process lifetime. The first entry gets
            // 1000, the next 999, and so on.
            int next = NextOrder.TryGetValue(section, out int stored) ? stored : 1000;
            NextOrder[section] = next - 1;
            return next;
        }

        private static void SetMember(ConfigurationManagerAttributes attributes, string name, object value)
        {
            PropertyInfo property = typeof(ConfigurationManagerAttributes).GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.CanWrite)
            {
                property.SetValue(attributes, value, null);
                return;
            }
            FieldInfo field = typeof(ConfigurationManagerAttributes).GetField(name, BindingFlags.Instance | BindingFlags.Public);
            if (field != null)
            {
                field.SetValue(attributes, value);
            }
        }

        private static void SetOrder(ConfigurationManagerAttributes attributes, int order)
        {
            if (OrderProperty != null && OrderProperty.CanWrite)
            {
                OrderProperty.SetValue(attributes, order, null);
                return;
            }
            if (OrderField != null)
            {
                OrderField.SetValue(attributes, order);
            }
        }
    }
}
