/*
 * Translates between Devart UniDbType and VistaDBType for parameter types. The static constructor
 * fills two tables from a fixed list of pairs. uniType takes every pair, so a later pair for the
 * same UniDbType replaces an earlier one. specType takes only the pairs marked as default, keyed
 * by the VistaDB type. Lookups with no entry throw ArgumentException.
 */
using System;
using System.Collections;
using VistaDB;
using Devart.Data.Universal;

namespace DBConvert
{
    internal class VistaDBTypeMapping
    {
        static VistaDBTypeMapping()
        {
            uniType = new Hashtable(50);
            specType = new Hashtable(50);
            AssignNative((UniDbType)13, (VistaDBType)14);
            AssignNative((UniDbType)28, (VistaDBType)3);
            AssignNative((UniDbType)7, (VistaDBType)1);
            AssignNative((UniDbType)2, (VistaDBType)25);
            AssignNative((UniDbType)2, (VistaDBType)25);
            AssignNative((UniDbType)5, (VistaDBType)17);
            AssignNative((UniDbType)6, (VistaDBType)9, false);
            AssignNative((UniDbType)9, (VistaDBType)14, false);
            AssignNative((UniDbType)11, (VistaDBType)28, false);
            AssignNative((UniDbType)12, (VistaDBType)28);
            AssignNative((UniDbType)13, (VistaDBType)14);
            AssignNative((UniDbType)14, (VistaDBType)13);
            AssignNative((UniDbType)15, (VistaDBType)22);
            AssignNative((UniDbType)24, (VistaDBType)9);
            AssignNative((UniDbType)16, (VistaDBType)10);
            AssignNative((UniDbType)1, (VistaDBType)11);
            AssignNative((UniDbType)25, (VistaDBType)9, false);
            AssignNative((UniDbType)23, (VistaDBType)13);
            AssignNative((UniDbType)21, (VistaDBType)3, false);
            AssignNative((UniDbType)19, (VistaDBType)1, false);
            AssignNative((UniDbType)26, (VistaDBType)27);
            AssignNative((UniDbType)29, (VistaDBType)3, false);
            AssignNative((UniDbType)27, (VistaDBType)24);
            AssignNative((UniDbType)17, (VistaDBType)27, false);
            AssignNative((UniDbType)18, (VistaDBType)28, false);
            AssignNative((UniDbType)31, (VistaDBType)24, false);
            AssignNative((UniDbType)4, (VistaDBType)25, false);
            AssignNative((UniDbType)8, (VistaDBType)5);
            AssignNative((UniDbType)20, (VistaDBType)5, false);
            AssignNative((UniDbType)3, (VistaDBType)9, false);
        }

        static void AssignNative(UniDbType uniDbType, VistaDBType nativeType)
        {
            AssignNative(uniDbType, nativeType, true);
        }

        /// <summary>
        /// Keys are stored as ints. Example: (VistaDBType)9 is paired with UniDbType 6, 3 and 25 as
        /// non-defaults and with 24 as the default. So GetUniDbType returns (UniDbType)24 for it,
        /// while GetSpecificType maps all four to (VistaDBType)9.
        /// </summary>
        static void AssignNative(UniDbType uniDbType, VistaDBType nativeType, bool isDefault)
        {
            uniType[(int)uniDbType] = nativeType;
            if (isDefault)
                specType[(int)nativeType] = (int)uniDbType;
        }

        /// <summary>
        /// Returns the UniDbType of the last default pair registered for this VistaDB type.
        /// </summary>
        public static UniDbType GetUniDbType(VistaDBType nativeType)
        {
            if (specType.ContainsKey((int)nativeType))
                return (UniDbType)specType[(int)nativeType];
            throw new ArgumentException(String.Format("{0} data type is not supported by dotConnect Universal", nativeType.ToString()));
        }

        /// <summary>
        /// Returns the VistaDB type of the last pair registered for this UniDbType, whether or not
        /// that pair was a default.
        /// </summary>
        public static VistaDBType GetSpecificType(UniDbType uniDbType)
        {
            if (uniType.ContainsKey((int)uniDbType))
                return (VistaDBType)uniType[(int)uniDbType];
            throw new ArgumentException(String.Format("{0} data type id not supported by Firebird Data Provider", uniDbType.ToString()));
        }

        static Hashtable uniType;
        static Hashtable specType;
    }
}
