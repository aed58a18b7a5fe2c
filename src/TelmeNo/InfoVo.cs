/*
 * Carries the outcome of an operation: code, message, error and warning texts, the id of a saved
 * object, a type, and any result held as object.
 */
using System;

namespace TelmeNo
{
    public class InfoVo
    {
        public static string TIPO_MSG_WARNING = "warning";
        public static string TIPO_MSG_DANGER = "danger";
        public static string TIPO_MSG_SUCCESS = "success";

        public string codigo { get; set; }
        public string mensagem { get; set; }
        public string erro { get; set; }
        public string warning { get; set; }
        public int idObjetoSalvo { get; set; }
        public string tipo { get; set; }
        public Object objeto { get; set; }

    }
}
