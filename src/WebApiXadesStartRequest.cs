using System;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Sadrzi sve podatke koji su potrebni za Xades potpisivanje
    /// </summary>
    [Serializable]
    public class WebApiXadesStartRequest
    {         
    }
}
