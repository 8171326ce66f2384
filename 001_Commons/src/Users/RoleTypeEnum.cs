namespace Commons.Users
{
    /// <summary>
    /// User role. Value 0 is no role: it is the default of a new user, the RequiredRole of
    /// handlers open to everyone, and the configuration app leaves it out of its list. Roles are
    /// stored by name (Newtonsoft's StringEnumConverter) and UserFacade looks for "Admin" and
    /// "Inspector" in the stored text, so each value's first name stays first.
    /// </summary>
    public enum RoleTypeEnum
    {
        UserSuper,
        Admin,
        Cashier,
        Inspector,
        COMP_ADMIN,
        FISCAL_REPORTS,

        // Other spellings: the administrator passes every check, a cashier sells and runs shifts.
        Administrator = Admin,
        SYSTEM_ADMINISTRATOR = Admin,
        CASHIER = Cashier,
        OPERATOR = Cashier
    }
}
