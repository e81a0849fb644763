namespace Get.Front.SoldaFen.Services.IikoServices.Enums
{
    public enum MarkStatus
    {
        /// <summary>
        /// No explicit values are set; Unvalidated is 0 and is the default state.
        /// </summary>
        Unvalidated,
        Validated,
        NotAvailable,
        Forbidden
    }
}
