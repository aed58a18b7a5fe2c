/*
 * Holds one static flag, Ativo, readable anywhere but settable only inside this assembly.
 */
using SatBrivaDor;

namespace TelmeNo
{
    class LogPedido
    {
        public static bool Ativo { get; internal set; }
    }
}
