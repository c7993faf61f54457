using System;

namespace MachineManager.Helpers
{
    public static class Format
    {
        static readonly string[] units = { "B", "KB", "MB", "GB" };

        public static string NumberToFilesize(double bytes)
        {
            int unit = 0;

            // Step up a unit for every 1024 of the one below it
            while (bytes >= 1024 && unit < units.Length - 1)
            {
                bytes /= 1024;
                unit++;
            }

            // 1536 gives "1.5 KB". Past GB the number just grows, so 2 TB shows as "2048 GB".
            return String.Format("{0:0.#} {1}", bytes, units[unit]);
        }
    }
}
