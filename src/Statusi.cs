/*
 * Builds the lookup lists that pair each status code of policies, certificates, signatures, final
 * signature results and signature groups with a display text and font colour.
 * PopuniSveStatuseIGreske calls the six fill methods in a fixed order and stops at the first that
 * returns false. Each fill method assigns a fresh list to its static field and adds one entry per
 * enum member in ascending enum order, taking the text from PocetniParametri.TXTPoruke by index.
 * All lists are static shared state, null until their fill method has run, and a second run
 * replaces each list rather than appending to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Sadrzi static propertije, metode i konstante statusa (postignute pri obradi testa ili prilikom potpisivanja)
    /// </summary>
    public static class Statusi
    {
        /// <summary>
        /// One shared instance created when the class is first used; every caller that reads or
        /// writes it sees the same object, unlike the list entries, which are separate instances.
        /// </summary>
        public static StatusPotpisa StatusPotpisa = new StatusPotpisa();
        /// <summary>
        /// Like StatusPotpisa, a single shared instance; its BrojStatusa and IdPoruke start at 0,
        /// which is no named enumStatusSertifikata member, until something sets them.
        /// </summary>
        public static StatusSertifikata StatusSertifikata = new StatusSertifikata();
        /// <summary>
        /// Sadrzi sve statuse slika potpisa i pecata -- jednom inicijalizuje i zatim koristi, svaki put se proverava da li su puni
        /// </summary>
        public static List<AllCollections> collStatusiSlike;
        /// <summary>
        /// Sadrzi sve statuse policy-ja -- jednom inicijalizuje i zatim koristi, svaki put se proverava da li su puni
        /// </summary>
        public static List<StatusPolise> collStatusiPolisa;
        /// <summary>
        /// Sadrzi sve statuse sertifikata -- jednom inicijalizuje i zatim koristi, svaki put se proverava da li su puni
        /// </summary>
        public static List<StatusSertifikata> collStatusiSertifikata;
        /// <summary>
        /// Sadrzi sve statuse potpisa -- jednom inicijalizuje i zatim koristi, svaki put se proverava da li su puni
        /// </summary>
        public static List<StatusPotpisa> collStatusiPotpisa;
        /// <summary>
        /// Sadrzi sve konacne statuse potpisa -- jednom inicijalizuje i zatim koristi, svaki put se proverava da li su puni
        /// </summary>
        public static List<KonacanStatusPotpisa> collKonacniStatusiPotpisa;
        /// <summary>
        /// Sadrzi sve statuse grupe Potpisa -- jednom inicijalizuje i zatim koristi, svaki put se proverava da li su puni
        /// </summary>
        public static List<StatusGrupePotpisa> collStatusiGrupePotpisa;
        /// <summary>
        /// Sadrzi sve statuse fajla sa potpisom -- jednom inicijalizuje i zatim koristi, svaki put se proverava da li su puni
        /// </summary>
        public static Collection<object> collStatusiFajlaZaPotpis;

        /// <summary>
        /// Sadrzi sve moguce statuse Policy-ja
        /// </summary>
        public enum enumStatusPolise
        {
            /// <summary>
            /// Values start at 1, so a fresh StatusPolise has BrojStatusa 0 until it is set;
            /// PopuniStatusePolise adds entries in this order, so member value minus one is the
            /// list index.
            /// </summary>
            OK = 1,
            NotDownloaded = 2,
            NotUnderstood = 3,
            NotAllowed = 4,
            /// <summary>
            /// Unknown is 5 here but 3 in enumStatusPotpisa: equal names across these enums do not
            /// mean equal numbers, so map between them by name, not by casting the integer.
            /// </summary>
            Unknown = 5
        }
        /// <summary>
        /// Sadrzi sve moguce statuse potpisa
        /// </summary>
        public enum enumStatusPotpisa
        {
            /// <summary>
            /// Same rule as the policy enum: 0 is unnamed, and PopuniStatusePotpisa lists members
            /// in this order, so OK sits at index 0 and NeOdgovaraPolisi at index 4.
            /// </summary>
            OK = 1,
            KriptografskiNeispravan = 2,
            Unknown = 3,
            NotUnderstood = 4,
            NeOdgovaraPolisi = 5
        }
        /// <summary>
        /// Sadrzi sve moguce statuse sertifikata
        /// </summary>
        public enum enumStatusSertifikata
        {
            /// <summary>
            /// PopuniStatuseSertifikata adds all eight members in this order; for example BadCA,
            /// value 8, lands at list index 7 with IdPoruke 678.
            /// </summary>
            OK = 1,
            Revocked = 2,
            CRLCheckFailed = 3,
            GracePeriodNotPassed = 4,
            Unknown = 5,
            NotValid = 6,
            OKToSign = 7,
            BadCA = 8
        }
        /// <summary>
        /// Sadrzi sve moguce konacne statuse potpisa
        /// </summary>
        public enum enumKonacniStatusPotpisa
        {
            /// <summary>
            /// Shares the names and values 2 to 4 with enumStatusGrupePotpisa, but the two are
            /// distinct types, so moving a value between them needs an explicit cast.
            /// </summary>
            UspesnoVerifikovan = 1,
            NemamDovoljnoPodataka = 2,
            VerifikacijaNeuspesna = 3,
            NijeIstekaoGracePeriod = 4
        }
        /// <summary>
        /// Sadrzi sve moguce statuse grupe potpisa
        /// </summary>
        public enum enumStatusGrupePotpisa
        {
            /// <summary>
            /// Value 1 here and UspesnoVerifikovan in the final-status enum take the same place;
            /// PopuniStatuseGrupePotpisa lists all four members in this order.
            /// </summary>
            UspesnaVerifikacijaSvihPotpisa = 1,
            NemamDovoljnoPodataka = 2,
            VerifikacijaNeuspesna = 3,
            NijeIstekaoGracePeriod = 4
        }
        /// <summary>
        /// Sadrzi sve moguce statuse fajla sa potpisom
        /// </summary>
        public enum enumStatusiFajlaZaPotpis
        {
            /// <summary>
            /// No fill method builds entries for this enum; in this file it is used only as the
            /// field type of StatusiFajlaZaPotpis.
            /// </summary>
            OK = 1,
            Greska = 2
        }
        /// <summary>
        /// Value type holding one status code; a default instance has BrojStatusa 0, which is
        /// neither OK nor Greska, and each assignment makes an independent copy.
        /// </summary>
        public struct StatusiFajlaZaPotpis
        {
            public Statusi.enumStatusiFajlaZaPotpis BrojStatusa;
        }

        /// <summary>
        /// Sluzi za inicijalizaciju svih mogucih statusa pri pocetku rada programa, ili pri potrebi
        /// kada se ucitavaju novi statusi
        /// </summary>
        public static bool PopuniSveStatuseIGreske()
        {
            // Starts false so that any early return below reports failure.
            bool uspesno = false;

            try
            {
                // Order is fixed: policies, certificates, signatures, final statuses, group
                // statuses, then the file-status step; a false result stops the chain and leaves
                // the later lists as they were, which is null on a first run.
                if (!PopuniStatusePolise())
                    return uspesno;
                if (!PopuniStatuseSertifikata())
                    return uspesno;
                if (!PopuniStatusePotpisa())
                    return uspesno;
                if (!PopuniKonacneStatusePotpisa())
                    return uspesno;
                if (!PopuniStatuseGrupePotpisa())
                    return uspesno;
                if (!PopuniKonacniStatusiFajlovaZaPotpis())
                    return uspesno;

                // Reached only when all six steps returned true; each fill method here sets its
                // result to true at the end of its try block or lets an exception out, so the
                // caller gets true or an exception.
                uspesno = true;
            }
            catch (Exception ex)
            {
                // Rethrows to the caller; no list is rolled back, so lists filled by earlier steps
                // keep their new contents.
                throw ex;
            }
            return uspesno;
        }
        /// <summary>
        /// Popunjava kolekciju statusa Polise
        /// </summary>
        public static bool PopuniStatusePolise()
        {
            bool uspesno = false;

            try
            {
                // The first entry is created before the list so the variable is ready for the
                // first block; every later block assigns a new instance, because adding the same
                // object again would make all entries one object carrying the last values written.
                StatusPolise statusPolise = new StatusPolise();
                // Replaces any earlier list, so a repeat call rebuilds rather than appends; the
                // field already holds the new list during the adds, so an exception part way
                // leaves a partly filled list in collStatusiPolisa.
                collStatusiPolisa = new List<StatusPolise>();

                statusPolise.BrojStatusa = enumStatusPolise.OK;
                // Texts come from PocetniParametri.TXTPoruke, so those texts must be loaded before
                // this method runs.
                statusPolise.OpisStatusa = PocetniParametri.TXTPoruke[656];
                // Every policy, certificate and signature entry gets an empty OpisGreske and black
                // BojaSlova; only the code and the text differ between entries.
                statusPolise.OpisGreske = "";
                statusPolise.BojaSlova = System.Drawing.Color.Black;
                collStatusiPolisa.Add(statusPolise);

                statusPolise = new StatusPolise();
                statusPolise.BrojStatusa = enumStatusPolise.NotDownloaded;
                statusPolise.OpisStatusa = PocetniParametri.TXTPoruke[657];
                statusPolise.OpisGreske = "";
                statusPolise.BojaSlova = System.Drawing.Color.Black;
                collStatusiPolisa.Add(statusPolise);

                statusPolise = new StatusPolise();
                statusPolise.BrojStatusa = enumStatusPolise.NotUnderstood;
                statusPolise.OpisStatusa = PocetniParametri.TXTPoruke[658];
                statusPolise.OpisGreske = "";
                statusPolise.BojaSlova = System.Drawing.Color.Black;
                collStatusiPolisa.Add(statusPolise);

                statusPolise = new StatusPolise();
                statusPolise.BrojStatusa = enumStatusPolise.NotAllowed;
                // NotAllowed takes text 706 instead of continuing the 656 to 659 run; keep each
                // index paired with its enum member if entries are reordered.
                statusPolise.OpisStatusa = PocetniParametri.TXTPoruke[706];
                statusPolise.OpisGreske = "";
                statusPolise.BojaSlova = System.Drawing.Color.Black;
                collStatusiPolisa.Add(statusPolise);

                statusPolise = new StatusPolise();
                statusPolise.BrojStatusa = enumStatusPolise.Unknown;
                statusPolise.OpisStatusa = PocetniParametri.TXTPoruke[659];
                statusPolise.OpisGreske = "";
                statusPolise.BojaSlova = System.Drawing.Color.Black;
                collStatusiPolisa.Add(statusPolise);

                // Five entries, one per enumStatusPolise member, with list index equal to enum
                // value minus one.
                uspesno = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return uspesno;
        }
        /// <summary>
        /// Popunjava kolekciju statusa certifikata
        /// </summary>
        public static bool PopuniStatuseSertifikata()
        {
            bool uspesno = false;

            try
            {
                // Same build pattern as PopuniStatusePolise: a fresh list replaces the old one,
                // then a new object per entry is added in enum order.
                StatusSertifikata statusSertifikata = new StatusSertifikata();
                collStatusiSertifikata = new List<StatusSertifikata>();

                statusSertifikata.BrojStatusa = enumStatusSertifikata.OK;
                statusSertifikata.OpisStatusa = PocetniParametri.TXTPoruke[660];
                // IdPoruke records the TXTPoruke index used for OpisStatusa, and in every entry
                // here it equals that index; keep the two in step when changing a text.
                statusSertifikata.IdPoruke = 660;
                statusSertifikata.OpisGreske = "";
                statusSertifikata.BojaSlova = System.Drawing.Color.Black;
                collStatusiSertifikata.Add(statusSertifikata);

                statusSertifikata = new StatusSertifikata();
                statusSertifikata.BrojStatusa = enumStatusSertifikata.Revocked;
                statusSertifikata.OpisStatusa = PocetniParametri.TXTPoruke[661];
                statusSertifikata.IdPoruke = 661;
                statusSertifikata.OpisGreske = "";
                statusSertifikata.BojaSlova = System.Drawing.Color.Black;
                collStatusiSertifikata.Add(statusSertifikata);

                statusSertifikata = new StatusSertifikata();
                statusSertifikata.BrojStatusa = enumStatusSertifikata.CRLCheckFailed;
                statusSertifikata.OpisStatusa = PocetniParametri.TXTPoruke[662];
                statusSertifikata.OpisGreske = "";
                // Here IdPoruke is set after OpisGreske; the order of these assignments has no
                // effect.
                statusSertifikata.IdPoruke = 662;
                statusSertifikata.BojaSlova = System.Drawing.Color.Black;
                collStatusiSertifikata.Add(statusSertifikata);

                statusSertifikata = new StatusSertifikata();
                statusSertifikata.BrojStatusa = enumStatusSertifikata.GracePeriodNotPassed;
                statusSertifikata.OpisStatusa = PocetniParametri.TXTPoruke[663];
                statusSertifikata.IdPoruke = 663;
                statusSertifikata.OpisGreske = "";
                statusSertifikata.BojaSlova = System.Drawing.Color.Black;
                collStatusiSertifikata.Add(statusSertifikata);

                statusSertifikata = new StatusSertifikata();
                statusSertifikata.BrojStatusa = enumStatusSertifikata.Unknown;
                statusSertifikata.OpisStatusa = PocetniParametri.TXTPoruke[664];
                statusSertifikata.IdPoruke = 664;
                statusSertifikata.OpisGreske = "";
                statusSertifikata.BojaSlova = System.Drawing.Color.Black;
                collStatusiSertifikata.Add(statusSertifikata);

                statusSertifikata = new StatusSertifikata();
                statusSertifikata.BrojStatusa = enumStatusSertifikata.NotValid;
                statusSertifikata.OpisStatusa = PocetniParametri.TXTPoruke[665];
                statusSertifikata.IdPoruke = 665;
                statusSertifikata.OpisGreske = "";
                statusSertifikata.BojaSlova = System.Drawing.Color.Black;
                collStatusiSertifikata.Add(statusSertifikata);

                statusSertifikata = new StatusSertifikata();
                statusSertifikata.BrojStatusa = enumStatusSertifikata.OKToSign;
                statusSertifikata.OpisStatusa = PocetniParametri.TXTPoruke[666];
                statusSertifikata.IdPoruke = 666;
                statusSertifikata.OpisGreske = "";
                statusSertifikata.BojaSlova = System.Drawing.Color.Black;
                collStatusiSertifikata.Add(statusSertifikata);

                statusSertifikata = new StatusSertifikata();
                statusSertifikata.BrojStatusa = enumStatusSertifikata.BadCA;
                // BadCA uses text 678, outside the 660 to 666 run of the other seven entries, and
                // IdPoruke follows it.
                statusSertifikata.OpisStatusa = PocetniParametri.TXTPoruke[678];
                statusSertifikata.IdPoruke = 678;
                statusSertifikata.OpisGreske = "";
                statusSertifikata.BojaSlova = System.Drawing.Color.Black;
                collStatusiSertifikata.Add(statusSertifikata);


                // Eight entries at indices 0 to 7, matching enum values 1 to 8.
                uspesno = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return uspesno;
        }
        /// <summary>
        /// Popunjava kolekciju statusa potpisa
        /// </summary>
        public static bool PopuniStatusePotpisa()
        {
            bool uspesno = false;

            try
            {
                // Same pattern: fresh list, new object per entry, texts 667 to 671 in enum order,
                // so the list index is the enum value minus one.
                StatusPotpisa statusPotpisa = new StatusPotpisa();
                collStatusiPotpisa = new List<StatusPotpisa>();

                statusPotpisa.BrojStatusa = enumStatusPotpisa.OK;
                statusPotpisa.OpisStatusa = PocetniParametri.TXTPoruke[667];
                statusPotpisa.OpisGreske = "";
                statusPotpisa.BojaSlova = System.Drawing.Color.Black;
                collStatusiPotpisa.Add(statusPotpisa);

                statusPotpisa = new StatusPotpisa();
                statusPotpisa.BrojStatusa = enumStatusPotpisa.KriptografskiNeispravan;
                statusPotpisa.OpisStatusa = PocetniParametri.TXTPoruke[668];
                statusPotpisa.OpisGreske = "";
                statusPotpisa.BojaSlova = System.Drawing.Color.Black;
                collStatusiPotpisa.Add(statusPotpisa);

                statusPotpisa = new StatusPotpisa();
                statusPotpisa.BrojStatusa = enumStatusPotpisa.Unknown;
                statusPotpisa.OpisStatusa = PocetniParametri.TXTPoruke[669];
                statusPotpisa.OpisGreske = "";
                statusPotpisa.BojaSlova = System.Drawing.Color.Black;
                collStatusiPotpisa.Add(statusPotpisa);

                statusPotpisa = new StatusPotpisa();
                statusPotpisa.BrojStatusa = enumStatusPotpisa.NotUnderstood;
                statusPotpisa.OpisStatusa = PocetniParametri.TXTPoruke[670];
                statusPotpisa.OpisGreske = "";
                statusPotpisa.BojaSlova = System.Drawing.Color.Black;
                collStatusiPotpisa.Add(statusPotpisa);

                statusPotpisa = new StatusPotpisa();
                statusPotpisa.BrojStatusa = enumStatusPotpisa.NeOdgovaraPolisi;
                statusPotpisa.OpisStatusa = PocetniParametri.TXTPoruke[671];
                statusPotpisa.OpisGreske = "";
                statusPotpisa.BojaSlova = System.Drawing.Color.Black;
                collStatusiPotpisa.Add(statusPotpisa);

                uspesno = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return uspesno;
        }
        /// <summary>
        /// Popunjava kolekciju konacnih statusa potpisa
        /// </summary>
        public static bool PopuniKonacneStatusePotpisa()
        {
            bool uspesno = false;

            try
            {
                // Only BrojStatusa, OpisStatusa and BojaSlova are assigned on these entries,
                // unlike the policy, certificate and signature entries.
                KonacanStatusPotpisa konacanStatusPotpisa = new KonacanStatusPotpisa();
                collKonacniStatusiPotpisa = new List<KonacanStatusPotpisa>();

                konacanStatusPotpisa.BrojStatusa = enumKonacniStatusPotpisa.UspesnoVerifikovan;
                konacanStatusPotpisa.OpisStatusa = PocetniParametri.TXTPoruke[672];
                konacanStatusPotpisa.BojaSlova = System.Drawing.Color.Black;
                collKonacniStatusiPotpisa.Add(konacanStatusPotpisa);

                konacanStatusPotpisa = new KonacanStatusPotpisa();
                konacanStatusPotpisa.BrojStatusa = enumKonacniStatusPotpisa.NemamDovoljnoPodataka;
                konacanStatusPotpisa.OpisStatusa = PocetniParametri.TXTPoruke[673];
                konacanStatusPotpisa.BojaSlova = System.Drawing.Color.Black;
                collKonacniStatusiPotpisa.Add(konacanStatusPotpisa);

                konacanStatusPotpisa = new KonacanStatusPotpisa();
                konacanStatusPotpisa.BrojStatusa = enumKonacniStatusPotpisa.VerifikacijaNeuspesna;
                konacanStatusPotpisa.OpisStatusa = PocetniParametri.TXTPoruke[674];
                konacanStatusPotpisa.BojaSlova = System.Drawing.Color.Black;
                collKonacniStatusiPotpisa.Add(konacanStatusPotpisa);

                konacanStatusPotpisa = new KonacanStatusPotpisa();
                konacanStatusPotpisa.BrojStatusa = enumKonacniStatusPotpisa.NijeIstekaoGracePeriod;
                // NijeIstekaoGracePeriod takes text 705, not the next index after 674.
                konacanStatusPotpisa.OpisStatusa = PocetniParametri.TXTPoruke[705];
                konacanStatusPotpisa.BojaSlova = System.Drawing.Color.Black;
                collKonacniStatusiPotpisa.Add(konacanStatusPotpisa);

                uspesno = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return uspesno;
        }
        /// <summary>
        /// Popunjava kolekciju konacnih statusa grupe Potpisa
        /// </summary>
        public static bool PopuniStatuseGrupePotpisa()
        {
            bool uspesno = false;

            try
            {
                // Same shape as the final statuses: four entries in enum order, texts 675 to 677
                // and then 707 for NijeIstekaoGracePeriod.
                StatusGrupePotpisa statusGrupePotpisa = new StatusGrupePotpisa();
                collStatusiGrupePotpisa = new List<StatusGrupePotpisa>();

                statusGrupePotpisa.BrojStatusa = enumStatusGrupePotpisa.UspesnaVerifikacijaSvihPotpisa;
                statusGrupePotpisa.OpisStatusa = PocetniParametri.TXTPoruke[675];
                statusGrupePotpisa.BojaSlova = System.Drawing.Color.Black;
                collStatusiGrupePotpisa.Add(statusGrupePotpisa);

                statusGrupePotpisa = new StatusGrupePotpisa();
                statusGrupePotpisa.BrojStatusa = enumStatusGrupePotpisa.NemamDovoljnoPodataka;
                statusGrupePotpisa.OpisStatusa = PocetniParametri.TXTPoruke[676];
                statusGrupePotpisa.BojaSlova = System.Drawing.Color.Black;
                collStatusiGrupePotpisa.Add(statusGrupePotpisa);

                statusGrupePotpisa = new StatusGrupePotpisa();
                statusGrupePotpisa.BrojStatusa = enumStatusGrupePotpisa.VerifikacijaNeuspesna;
                statusGrupePotpisa.OpisStatusa = PocetniParametri.TXTPoruke[677];
                statusGrupePotpisa.BojaSlova = System.Drawing.Color.Black;
                collStatusiGrupePotpisa.Add(statusGrupePotpisa);

                statusGrupePotpisa = new StatusGrupePotpisa();
                statusGrupePotpisa.BrojStatusa = enumStatusGrupePotpisa.NijeIstekaoGracePeriod;
                statusGrupePotpisa.OpisStatusa = PocetniParametri.TXTPoruke[707];
                statusGrupePotpisa.BojaSlova = System.Drawing.Color.Black;
                collStatusiGrupePotpisa.Add(statusGrupePotpisa);

                uspesno = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return uspesno;
        }
        /// <summary>
        /// Popunjava kolekciju konacnih statusa fajlova za potpis
        /// </summary>
        public static bool PopuniKonacniStatusiFajlovaZaPotpis()
        {
            bool uspesno = false;

            try
            {
                // Last step of PopuniSveStatuseIGreske; its body only sets the result to true, so
                // this step never stops the chain.
                uspesno = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return uspesno;
        }
    }
}
