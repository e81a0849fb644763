namespace Get.Front.SoldaFen.Services.IikoServices.Enums
{
    public enum MarkStatus
    {
        /// <summary>
        /// The first four values are implicit; Unvalidated is 0 and is the default state. Orders store
        /// the number, so later values are appended with explicit numbers.
        /// </summary>
        Unvalidated,
        Validated,
        NotAvailable,
        Forbidden,
        None = 4,
        OnlineFNSValidated = 5,
        Unverified = 6
    }
}
