/*
 * Holds a place's id and two boolean settings, utilizaCatraca and utilizaAceiteAutoPedDelivery.
 */
namespace TelmeNo
{
    public class LocalConfigVo
    {
         public int id {get;set;}
         public bool utilizaCatraca { get; set; }
         public bool utilizaAceiteAutoPedDelivery { get; set; }
    }
}
