/*
 * Constant string identifiers for text marks, the inline formatting such as strong, em, code,
 * links, strike, sub/superscript, text colour and underline.
 */
#nullable disable

namespace BelroDor.Integration.Jira.RestApi.Models.Adf
{
    public static class AdfMarkTypes
    {
        public const string Strong = "strong";
        public const string Code = "code";
        public const string Em = "em";
        public const string Link = "link";
        public const string Strike = "strike";
        public const string Subsup = "subsup";
        public const string TextColor = "textColor";
        public const string Underline = "underline";
    }
}
