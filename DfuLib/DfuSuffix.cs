/*
 * Adds typed factory entry points that parse a DFU suffix into a DfuSuffix from a path, reader,
 * buffer or existing Suffix; Create(Suffix) returns null if serializing or parsing fails.
 */
using System;
using System.IO;

namespace DfuLib
{
    public class DfuSuffix : Suffix
    {
        #region Factory

        public new class Factory : Suffix.Factory
        {
            public static DfuSuffix Read(string path) => Read<DfuSuffix>(path);
            internal static DfuSuffix Read(BinaryReader reader) => Read<DfuSuffix>(reader);

            public static DfuSuffix Create(byte[] buffer) => Create<DfuSuffix>(buffer);
            public static DfuSuffix Create(Suffix suffix)
            {
                try { return Create(suffix.ToArray()); }
                catch (Exception) { return null; }
            }

            public override Suffix CreateSuffix(byte[] buffer)
            {
                try { return Create<DfuSuffix>(buffer); }
                catch (Exception) { if (!RecurseBaseClasses) throw; }

                // Reached only with RecurseBaseClasses set and after the DfuSuffix parse failed;
                // the base factory then retries as a plain Suffix.
                return base.CreateSuffix(buffer);
            }
        }

        #endregion
    }
}
