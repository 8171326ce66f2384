namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of O!Dengi payments (type oDengi), as ODengiApi reads them: login, password and
/// the optional serviceUrl.
/// </summary>
public class ODengiControl : ServiceFieldsControl
{
    public ODengiControl() : base(
        ("login", "Логин", 38, false),
        ("password", "Пароль", 45, true))
    {
    }
}
