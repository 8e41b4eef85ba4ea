<%@ Application Language="C#" %>
<script runat="server">
    void Application_Start(object sender, EventArgs e)
    {
        // Opens the store before Mono's membership, role and profile providers use it; ims.DAL.Db makes
        // the database from App_Data/schema.sql when it has no tables yet.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ims.DAL.Db).TypeHandle);
        // Mono's SqliteMembershipProvider does not apply the configured password length and
        // non-alphanumeric count itself; a password short of them is refused as InvalidPassword.
        Membership.ValidatingPassword += delegate(object s, ValidatePasswordEventArgs args)
        {
            int nonAlphanumeric = 0;
            foreach (char c in args.Password)
                if (!(c >= '0' && c <= '9' || c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z'))
                    nonAlphanumeric++;
            args.Cancel = args.Password.Length < Membership.MinRequiredPasswordLength
                || nonAlphanumeric < Membership.MinRequiredNonAlphanumericCharacters;
        };
    }
</script>
