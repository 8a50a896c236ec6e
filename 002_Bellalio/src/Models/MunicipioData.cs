/*
 * A municipality row: id, name and state name, strings starting empty.
 */
namespace Bellalio.Models
{
    public class MunicipioData
    {
        public int Id { get; set; }
        public string Nome { get; set; } = string.Empty;
        public string NomeUf { get; set; } = string.Empty;
    }

}
