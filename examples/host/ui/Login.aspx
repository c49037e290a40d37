<%@ Page Language="C#" %>
<script runat="server">
    // Stand-in host (examples/host): forms sign-in against the credentials list of web.config.
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["signout"] != null)
        {
            FormsAuthentication.SignOut();
            Response.Redirect("~/");
        }
    }

    protected void SignIn(object sender, EventArgs e)
    {
        if (FormsAuthentication.Authenticate(UserName.Text, Password.Text))
            FormsAuthentication.RedirectFromLoginPage(UserName.Text, false);
        else
            Message.Text = "Wrong user name or password.";
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Sign in</title></head>
<body>
    <h1>Sign in</h1>
    <form runat="server">
        <p>User name <asp:TextBox ID="UserName" runat="server" /></p>
        <p>Password <asp:TextBox ID="Password" TextMode="Password" runat="server" /></p>
        <p><asp:Button ID="SignInButton" Text="Sign in" OnClick="SignIn" runat="server" /> <asp:Label ID="Message" ForeColor="Red" runat="server" /></p>
    </form>
</body>
</html>
