/*
 * Looks up the ImageConversion type once by its assembly-qualified name. On the first use of each
 * wrapper it resolves the static method by its exact parameter types and caches the MethodInfo for
 * later calls. If the type or the method is missing, that call throws InvalidOperationException,
 * and the cache stays null, so the next call tries the lookup again.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ExtendedPortalSystem
{
    /// <summary>
    /// Calls UnityEngine.ImageConversion's LoadImage and EncodeToPNG by
    /// reflection, so the plugin does not need the ImageConversion module at
    /// compile time.
    /// </summary>
    internal static class ImageIO
    {
        /// <summary>
        /// This is null when the module's assembly cannot be resolved, and the ?. in each wrapper
        /// then leaves the method null.
        /// </summary>
        private static readonly Type ImageConversion = Type.GetType(
            "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
        private static MethodInfo _load;
        private static MethodInfo _encode;

        internal static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            if (_load == null)
            {
                _load = ImageConversion?.GetMethod("LoadImage",
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                if (_load == null)
                {
                    throw new InvalidOperationException("ImageConversion.LoadImage was not found.");
                }
            }
            // Invoke boxes the arguments and unboxes the bool result. An exception thrown inside
            // LoadImage itself arrives wrapped in a TargetInvocationException.
            return (bool)_load.Invoke(null, new object[] { texture, data, markNonReadable });
        }

        internal static byte[] EncodeToPNG(Texture2D texture)
        {
            if (_encode == null)
            {
                _encode = ImageConversion?.GetMethod("EncodeToPNG",
                    new[] { typeof(Texture2D) });
                if (_encode == null)
                {
                    throw new InvalidOperationException("ImageConversion.EncodeToPNG was not found.");
                }
            }
            // The PNG bytes come back as a new array, or as whatever EncodeToPNG returns for a
            // texture it cannot encode.
            return (byte[])_encode.Invoke(null, new object[] { texture });
        }
    }
}
