namespace IBardService
{
    /// <summary>
    /// Who a facade is logged on as, from the sign-in answer.
    /// </summary>
    internal class LoggedUserContext
    {
        public string ProfileHash { get; set; }
        public string Email { get; set; }
        public string SystemLogin { get; set; }
        public string SSOUserHash { get; set; }
    }
}
