/*
 * Plain account profile holding email, user name, name, surname and phone, with confirmation
 * flags, registration state, login provider and a two-factor setting. It has no logic, only
 * getters and setters.
 */
#pragma warning disable CS1591

namespace Valvavan.SDK.Web
{ 
    /// <summary>
    /// https://github.com/AspNet/Identity
    /// https://github.com/AspNet/Identity/issues/1688
    /// https://identity.codeplex.com/SourceControl/changeset/view/1bf5bdc040bdfd20955b8c712eab11b1a182dcab
    /// https://identity.codeplex.com/SourceControl/latest?site=Main#src%2Fcontrib%2FSamples%2FGeneral%2FBasicAuthentication%2FBasicAuthentication%2FBasicAuthenticationMiddleware.cs
    /// https://github.com/AspNet/AspNetIdentity/blob/master/src/Microsoft.AspNet.Identity.Core/
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// UserName
        /// </summary>
        public string Email { get; set; }
        public bool EmailConfirmed { get; set; }
        public bool HasRegistered { get; set; }
        public string LoginProvider { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public bool PhoneNumberConfirmed { get; set; }
        public string Surname { get; set; }
        public bool TwoFactorEnabled { get; set; }
        /// <summary>
        /// UserName is separate from Email, even though Email's summary calls it the user name;
        /// nothing here keeps the two in step.
        /// </summary>
        public string UserName { get; set; }
    }
}
