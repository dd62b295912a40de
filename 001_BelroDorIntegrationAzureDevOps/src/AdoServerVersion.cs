/*
 * Names the server versions a connection can report, with Unknown as the zero default.
 */
namespace BelroDor.Integration.AzureDevOps
{
    public enum AdoServerVersion
    {
        Unknown = 0,
        Tfs2017 = 15,
        Tfs2018 = 16,
        Ado2019 = 17,
        Ado2020 = 18,
        Ado2022 = 19,
        Ado = 100
    }
}
