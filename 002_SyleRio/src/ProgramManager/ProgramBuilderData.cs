using System;
using System.Collections.Generic;

namespace ProgramManager
{
    /// <summary>
    /// The program being built. PhaseDict holds the phases by their builder counter while editing;
    /// Phases is rebuilt from it just before the program is sent, since JsonUtility writes lists and
    /// skips dictionaries.
    /// </summary>
    [Serializable]
    public class Data
    {
        public SortedDictionary<int, NTPPh> PhaseDict;
        public List<NTPPh> Phases;
    }

    /// <summary>
    /// One phase of the program being built. SessionGroups is rebuilt from SessionGroupDict before
    /// sending, as Data.Phases is.
    /// </summary>
    [Serializable]
    public class NTPPh
    {
        public string Instance;
        public string Title;
        public string Description;

        public SortedDictionary<int, NTPPhSG> SessionGroupDict;
        public List<NTPPhSG> SessionGroups;
    }

    /// <summary>
    /// One session group of a phase: up to three session options, how many sessions it runs, and
    /// the questionnaires shown before and after it.
    /// </summary>
    [Serializable]
    public class NTPPhSG
    {
        public GetOrgProgramsResponseNTe[] Options;
        /// <summary>
        /// A new group runs one session, as the edit view counts it.
        /// </summary>
        public int NumSessions = 1;

        /// <summary>
        /// "" means no questionnaire. They start as "" rather than null, because the slots look
        /// them up in the organisation's questionnaire dictionary, which throws on a null key.
        /// </summary>
        public string sEADIdPre = "";
        public string sEADIdPost = "";
    }
}
