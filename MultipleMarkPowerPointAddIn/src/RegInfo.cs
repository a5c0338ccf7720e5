/*
 * Pairs a registry path with its hive; the constructor rejects a null or empty path with an
 * ArgumentException whose message is the parameter name.
 */
using Microsoft.Win32;
using System;

namespace MultipleMarkPowerPointAddIn
{
    class RegInfo
    {
        public RegInfo(string path, RegistryHive hive)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException(nameof(path));
            }

            Path = path;
            Hive = hive;
        }

        public string Path { get; set; }

        public RegistryHive Hive { get; set; }
    }
}
