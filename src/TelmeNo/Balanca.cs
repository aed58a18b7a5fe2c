/*
 * Holds one static Double, Peso, readable anywhere but settable only inside this assembly.
 */
using SatBrivaDor;
using System;

namespace TelmeNo
{
    class Balanca
    {
        public static Double Peso { get; internal set; }
    }
}
