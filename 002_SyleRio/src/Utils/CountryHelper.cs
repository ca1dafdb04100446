/*
 * Country, Canadian-state and US-state tables loaded once from CountryCodes.json through
 * DataManager. The lookups below search them by code.
 */
using System.Linq;
using System.Collections.Generic;

namespace Utils
{
    [System.Serializable]
    public class CountryAndStateData
    {
        public List<Country> Country;
        public List<State> CAStates;
        public List<State> USStates;
    }

    [System.Serializable]
    public class Country
    {
        public string CountryCode;
        public string CountryName;
    }

    [System.Serializable]
    public class State
    {
        public string StateCode;
        public string StateName;
    }

    public static class CountryHelper
    {
        public static CountryAndStateData Data;

        /// <summary>
        /// A static constructor, so loading happens on first use of CountryHelper, and every later
        /// lookup shares Data.
        /// </summary>
        static CountryHelper()
        {
            Data = Singleton<DataManager>.Instance.LoadJSONData<CountryAndStateData>("CountryCodes.json");
        }

        public static Country GetCountryByCode(string code)
        {
            // Codes match exactly and case-sensitively; an unknown code returns null.
            return Data.Country.FirstOrDefault(e => { return e.CountryCode == code; });
        }

        public static State GetCAStateByCode(string code)
        {
            // Canadian and US states are separate lists, so the caller must pick the lookup for
            // the country.
            return Data.CAStates.FirstOrDefault(e => { return e.StateCode == code; });
        }

        public static State GetUSStateByCode(string code)
        {
            return Data.USStates.FirstOrDefault(e => { return e.StateCode == code; });
        }
    }
}
