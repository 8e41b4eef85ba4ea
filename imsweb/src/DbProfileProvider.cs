/*
 * Stores ASP.NET profile properties in two tables: Profiles has one row per user name, application
 * and anonymous flag, and ProfileData has one row per property. GetPropertyValues creates a value
 * for every requested property, then overlays whatever serialized data is stored.
 * SetPropertyValues creates the profile row on the first save, replaces each dirty property with a
 * delete followed by an insert, and finally stamps both activity dates. Because each statement is
 * separate, a failure part way leaves the earlier writes in place.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Web.Profile;
using Db = ims.DAL.Db;

namespace ims.web
{
    /// <summary>
    /// The profile provider, on the Profiles and ProfileData tables of Mono's SqliteProfileProvider. Mono's
    /// provider writes a profile's values in a transaction and, before committing it, updates the activity
    /// dates on a second connection, which SQLite makes wait for the first: saving a changed profile never
    /// succeeds. This one writes each change on its own. Finding and deleting profiles is not used here.
    /// </summary>
    public class DbProfileProvider : ProfileProvider
    {
        public override string ApplicationName { get; set; }

        public override void Initialize(string name, NameValueCollection config)
        {
            // Falls back to "/" when configuration gives no applicationName. Profiles are keyed by
            // this name, so changing it hides existing rows.
            ApplicationName = config["applicationName"] ?? "/";
            base.Initialize(name, config);
        }

        /// <summary>
        /// Finds the profile key from user name, application and the anonymous flag, and returns
        /// null when no row matches. IsAuthenticated is negated because the column records whether
        /// the profile is anonymous.
        /// </summary>
        private object ProfileId(SettingsContext context)
        {
            return Db.Scalar("SELECT pId FROM Profiles WHERE Username=@p0 AND ApplicationName=@p1 AND IsAnonymous=@p2",
                context["UserName"], ApplicationName, !(bool)context["IsAuthenticated"]);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection properties)
        {
            // Every requested property gets a value first, so a property with no stored row
            // returns its default.
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty p in properties)
                values.Add(new SettingsPropertyValue(p));
            object pId = ProfileId(context);
            if (pId != null)
                foreach (DataRow row in Db.Query("SELECT Name, ValueString, ValueBinary FROM ProfileData WHERE Profile=@p0", pId).Rows)
                {
                    // Stored rows whose name is not in the requested collection give null here and
                    // are skipped.
                    SettingsPropertyValue v = values[(string)row[0]];
                    // A row with both columns null is ignored and keeps the default.
                    if (v != null && !(row[1] is DBNull && row[2] is DBNull))
                    {
                        // The binary value wins when both columns are set. Setting Deserialized to
                        // false makes the framework deserialize SerializedValue on first read.
                        v.SerializedValue = row[2] is DBNull ? row[1] : row[2];
                        v.Deserialized = false;
                    }
                }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection values)
        {
            object pId = ProfileId(context);
            if (pId == null)
            {
                // On the first save for this user a new GUID string becomes the key. The repeated
                // @p4 gives both date columns the same time.
                pId = Guid.NewGuid().ToString();
                Db.Execute("INSERT INTO Profiles (pId, Username, ApplicationName, IsAnonymous, LastActivityDate, LastUpdatedDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p4)",
                    pId, context["UserName"], ApplicationName, !(bool)context["IsAuthenticated"], DateTime.Now);
            }
            foreach (SettingsPropertyValue v in values)
            {
                // Only properties changed during this request are written; the rest keep their
                // stored rows.
                if (!v.IsDirty)
                    continue;
                object serialized = v.SerializedValue;
                // Every insert gets a fresh GUID key, so deleting first keeps at most one row per
                // profile and property name.
                Db.Execute("DELETE FROM ProfileData WHERE Profile=@p0 AND Name=@p1", pId, v.Name);
                // A byte array goes to ValueBinary and leaves ValueString null. Any other
                // serialized value goes to ValueString and leaves ValueBinary null.
                Db.Execute("INSERT INTO ProfileData (pId, Profile, Name, ValueString, ValueBinary) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    Guid.NewGuid().ToString(), pId, v.Name, serialized is byte[] ? null : serialized, serialized as byte[]);
            }
            // Runs even when no property was dirty, so every save refreshes both dates.
            Db.Execute("UPDATE Profiles SET LastActivityDate=@p1, LastUpdatedDate=@p1 WHERE pId=@p0", pId, DateTime.Now);
        }

        /// <summary>
        /// Any caller of the profile search, count and delete members gets NotSupportedException.
        /// </summary>
        public override int DeleteProfiles(ProfileInfoCollection profiles) { throw new NotSupportedException(); }
        public override int DeleteProfiles(string[] usernames) { throw new NotSupportedException(); }
        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate) { throw new NotSupportedException(); }
        public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate) { throw new NotSupportedException(); }
        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
    }
}
