namespace ZennoLix.Panda
{
    /// <summary>
    /// The dialog that LicenseService shows. The program that uses LicenseService hands in its own
    /// class, which needs a parameterless constructor. Each ShowEnterCoa... prompt answers whether
    /// the user confirmed.
    /// </summary>
    public interface ILicenseDialog
    {
        string Coa { get; set; }

        bool ShowEnterCoa();
        bool ShowEnterCoaWithServerError();
        bool ShowEnterCoaWithCoaInvalidError();
        bool ShowEnterCoaWithCoaRegisteredError();
        void ShowConnecting();
        void Close();
    }
}
