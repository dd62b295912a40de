/*
 * Data rows count only when the array is non-null and non-empty and its first row has at least one
 * pair. Parameter names come from that first row: e.g. keys user and password give ["user",
 * "password"]. Otherwise the result is an empty array.
 */
using System.Linq;
using BelroDor.AzureDevOps.Analyzing;
using System.Xml.Serialization;

namespace BelroDor.AzureDevOps.Parsing
{
    public static class LocalTestCaseExtensions
    {
        public static bool HasDataRows(this ILocalTestCase localTestCase)
        {
            return localTestCase.DataRows != null && localTestCase.DataRows.Length > 0 && localTestCase.DataRows[0].Any();
        }

        public static string[] GetTestCaseParameterDefinitions(this ILocalTestCase localTestCase)
        {
            if (localTestCase.HasDataRows())
            {
                return localTestCase.DataRows[0].Keys;
            }
            return new string[0];
        }
    }
}
