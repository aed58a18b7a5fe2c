namespace TelmeNo
{
    /// <summary>
    /// Customer of the point-of-sale database, found or created for a delivery order.
    /// </summary>
    public class Cliente
    {
        public int id { get; set; }
        public string nome { get; set; }
        public string telefone { get; set; }
    }
}
