using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ExtendedPortalSystem
{
    internal static class Patching
    {
        /// <summary>
        /// Every method of that name declared on the type, any visibility. None found: required
        /// throws, otherwise nothing is yielded.
        /// </summary>
        internal static IEnumerable<MethodBase> Overloads(Type type, string name, bool required)
        {
            List<MethodBase> found = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(method => method.Name == name).Cast<MethodBase>().ToList();
            if (found.Count == 0 && required)
            {
                throw new MissingMethodException(type.FullName, name);
            }
            return found;
        }
    }
}
