/*
 * Holds one client's session state: the user, start and activity times, owning OU and MUO, study
 * year and plan, and a clock offset that shifts this session's view of the current time.
 */
using System;
using Contracts;
using DB.Objects;

namespace Server.Authorization
{
    public class Session
    {
        public DtoUser User { get; private set; }
        public DateTime LastActivityTime { get; set; }

        public DateTime StartSessionTime
        {
            get; 
            set;
        }

        /// <summary>
        /// The setter stores only the difference from the local clock, and the getter re-adds it.
        /// Setting Now one hour ahead gives TimeDiff of +1h, and later reads stay one hour ahead as
        /// real time passes.
        /// </summary>
        public DateTime Now
        {
            get { return DateTime.Now + TimeDiff; }
            set { TimeDiff = value - DateTime.Now; }
        }

        public Ou Ou { get; set; } //OU, which owns the given IS
        public MuoPassport Muo { get; set; } //MUO, which owns the given OU

        public StudyYear StudyYear { get; set; }
        public long StudyPlanId { get; set; }
        public Session(DtoUser user)
        {
            User = user;
            StartSessionTime = DateTime.Now;
        }

        public TimeSpan TimeDiff { get; private set; }

        /// <summary>
        /// Drops the offset so Now again follows the local clock.
        /// </summary>
        public void ResetNow()
        {
            TimeDiff = TimeSpan.Zero; //Ставим его всегда в ноль
        }
    }
}
