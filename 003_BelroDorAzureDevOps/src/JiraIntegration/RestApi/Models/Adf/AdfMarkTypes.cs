/*
 * Mark type names used as AdfMark.Type values, for example when passed to
 * CreatePlainTextParagraph.
 */
namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models.Adf
{
    public static class AdfMarkTypes
    {
        /// <summary>
        /// These strings are written into the JSON unchanged, so their exact spelling and case
        /// reach the server.
        /// </summary>
        public const string Strong = "strong";
        public const string Code = "code";
        /// <summary>
        /// italic
        /// </summary>
        public const string Em = "em";        
        public const string Link = "link";
        public const string Strike = "strike";
        public const string Subsup = "subsup";
        public const string TextColor = "textColor";
        public const string Underline = "underline";
    }
}
