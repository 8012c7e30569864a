#pragma warning disable CS1591

namespace Valvavan.SDK.Web
{ 
    /// <summary>
    /// Registration request body; the required-field rules in the comments are not checked in this
    /// class.
    /// </summary>
    public class RegisterUserBindingModel
    {
        /// <summary>
        ///Required: Used as UserName
        /// </summary>
        public string Email { get; set; }


        /// <summary>
        /// Required: min 6 chars
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Required: Matches 'Password'
        /// </summary>
        public string ConfirmPassword { get; set; }

        /// <summary>
        /// Optional
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// Optional
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// Optional: used for email messages
        /// </summary>
        public string Language { get; set; }
    }
}
