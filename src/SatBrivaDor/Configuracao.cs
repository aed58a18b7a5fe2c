/*
 * Plain record of one named setting: an id, a name and its string value.
 */
namespace SatBrivaDor
{
    class Configuracao
    {

        public int id { get; set; }
        public string nomeConfiguracao { get; set; }
        public string valor { get; set; }

    }
}
