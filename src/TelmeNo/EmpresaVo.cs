/*
 * Describes a company by id, name, uuid and a numeric status.
 */
namespace TelmeNo
{
    public class EmpresaVo
    {
        public int id { get; set; }
        public string nomeEmpresa { get; set; }
        public int statusEmpresa { get; set; }
        public string uuid { get; set; }
    }
}
