/*
 * Lets a user pick their name from the staff of the selected areas and log in with a password,
 * then opens the Rota page. The constructor sends the selected areas to "W8NFCUsersByArea" and
 * gives HandleReturn as the callback. HandleReturn cuts the reply at the closing USERS tag, parses
 * it as XML and calls GetData, which builds one User per USER element. GetData then copies the
 * area, job function and PDA permissions from each SET element to every user whose SETID lists
 * that set. HandleReturn fills the cbUsers picker, and Login_Tapped checks the typed password
 * against the chosen user's Password value.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using System.Xml.Linq;
using System.Collections.Generic;

namespace Client_View
{
    /// <summary>
    /// One named job function permission; State and ID come from the VALUE and ID attributes, and
    /// unparseable values become 0.
    /// </summary>
    class JobFunctionPermission
    {
        public string Name = "";
        public int ID;
        public int State;
        public JobFunctionPermission()
        {

        }
    }
    /// <summary>
    /// One named area permission with its on or off state and the job function permissions nested
    /// under it in the reply.
    /// </summary>
    class AreaPermission
    {
        public string Name = "";
        public bool State;
        public List<JobFunctionPermission> JF = new List<JobFunctionPermission>();

        public AreaPermission()
        {

        }
    }
    /// <summary>
    /// One user from the reply. Password holds the number that checkPassword compares against.
    /// SETID is a comma-separated list of set IDs. The int fields from CarePlans to Optimised take
    /// their values from the PDA permissions of the user's sets.
    /// </summary>
    class User
    {
        public string Name = "";
        public string SETID = "";
        public int ID;
        public int DID;
        public int Password;
        public int CarePlans;
        public int RiskAssessments;
        public int HealthAssessments;
        public int BodyMap;
        public int SocialCare;
        public int Readings;
        public int StaffDetails;
        public int DCM;
        public int Rota;
        public int Evaluations;
        public int Messages;
        public int Optimised;
        public string Online = "";
        public List<AreaPermission> Area = new List<AreaPermission>();
        public List<JobFunctionPermission> JF = new List<JobFunctionPermission>();
        public string szArea = "";
        public string szJF = "";
        public User()
        {

        }
    }
    public partial class Login : ContentPage
    {
        string[][] szUserRows;
        /// <summary>
        /// Filled by GetData in the order the USER elements appear; stays null until a reply with a
        /// closing USERS tag has been parsed.
        /// </summary>
        User[] UserRows;

        public Login()
        {
            InitializeComponent();

            // Builds the area argument with ":::" before and after every name, so ["A","B"] gives
            // ":::A:::B:::" and no areas gives ":::".
            string szRet = ":::";
            foreach (String s in MainPage.mp.selectedAreas)
            {
                szRet = szRet + s + ":::";
            }
            MainPage.mp.CallServerFunctionRetry("W8NFCUsersByArea?szArea=" + szRet, false, HandleReturn, true);
        }
        void Back_Tapped(object sender, EventArgs e)
        {
            App.m_App.MainPage = new NavigationPage(MainPage.mp);
        }
        /// <summary>
        /// Trims the typed text and adds up each character code times its 1-based position, then
        /// compares the decimal string with dbPassword. For "ab" that is 97*1 + 98*2 = 293, so it
        /// matches only a stored "293". Null or all-space input gives 0.
        /// </summary>
        bool checkPassword(String txtPassword, String dbPassword)
        {
            if (txtPassword != null)
                txtPassword = txtPassword.Trim();
            else
                txtPassword = "";
            int check = 0;
            for (int i = 0; i < txtPassword.Length; i++)
            {
                check += txtPassword[i] * (i + 1);
            }
            if (check.ToString() == dbPassword)
            {
                return true;
            }
            return false;
        }
        void Login_Tapped(object sender, EventArgs e)
        {
            if (cbUsers.SelectedIndex >= 0)
            {
                string user = cbUsers.Items[cbUsers.SelectedIndex];
                // Every user with the selected name is tried, so when names repeat, the password
                // of any one of them is enough.
                foreach (User u in UserRows)
                {
                    if (u.Name == user)
                    {
                        if (checkPassword(tbPassword.Text, u.Password.ToString()))
                        {
                            // On success the password box is cleared and the name is saved under
                            // "User", which HandleReturn uses to preselect this user the next
                            // time.
                            tbPassword.Text = "";
                            Application.Current.Properties["User"] = u.Name;
                            Waiter.start();

                            Navigation.PushAsync(new Rota());
                            return;
                        }
                    }
                }
                // Also shown when no loaded user has the selected name. With nothing selected,
                // nothing happens.
                DisplayAlert("Password Authority", "Password incorrect", "OK");
            }
            return;
        }
        public bool HandleReturn(string szIn)
        {
            if (szIn != null)
            {
                string x = szIn;
                int idx = x.IndexOf("</USERS>");
                if (idx != -1)
                {
                    // "</USERS>" is 8 characters long, so the cut keeps the closing tag and drops
                    // anything after it. A reply without that tag is ignored.
                    x = x.Substring(0, idx + 8);
                    XDocument xd = XDocument.Parse(x);
                    GetData(xd);
                    if (UserRows != null)
                    {
                        int idx2 = 0;
                        string szSavedUser = "";
                        if (Application.Current.Properties.ContainsKey("User"))
                        {
                            szSavedUser = Application.Current.Properties["User"] as string;
                        }
                        // The user saved under "User" at the last login is selected if still
                        // present. Otherwise the first name is selected, so a picker with names
                        // always has a selection.
                        foreach (User u in UserRows)
                        {
                            cbUsers.Items.Add(u.Name);
                            if (szSavedUser == u.Name)
                            {
                                cbUsers.SelectedIndex = idx2;
                            }
                            idx2++;

                        }
                        if (cbUsers.Items.Count > 0 && cbUsers.SelectedIndex < 0)
                        {
                            cbUsers.SelectedIndex = 0;
                        }
                    }
                }
            }
            // Returns true whether or not the reply could be used.
            return true;
        }
        /// <summary>
        /// Turns any string that Int32.Parse rejects, including null, empty, non-numeric or
        /// out-of-range text, into 0.
        /// </summary>
        int Int32Parse(string szIn)
        {
            try
            {
                return Int32.Parse(szIn);
            }
            catch
            {
                return 0;
            }
        }
        void GetData(XDocument xd)
        {
            // All elements nested at any depth under the root element. The sequence is evaluated
            // lazily, so each of the loops below walks the tree again.
            IEnumerable<XNode> nodes = xd.Descendants().ElementAt(0).Descendants();

            // The first pass only counts USER elements so the array can be created at its exact
            // size before the second pass fills it.
            int cnt = 0;
            foreach (XElement x in nodes)
            {
                if (x.Name == "USER")
                {
                    cnt++;
                }
            }
            UserRows = new User[cnt];
            cnt = 0;
            foreach (XElement x in nodes)
            {
                if (x.Name == "USER")
                {
                    User u = new User();
                    UserRows[cnt] = u;
                    // Attribute names match exactly with case, and attributes that are not listed
                    // are ignored; a USER without them keeps the defaults from the User class.
                    foreach (XAttribute xa in x.Attributes())
                    {
                        if (xa.Name == "NAME")
                        {
                            UserRows[cnt].Name = xa.Value;
                        }
                        else if (xa.Name == "PASSWORD")
                        {
                            UserRows[cnt].Password = Int32Parse(xa.Value);
                        }
                        else if (xa.Name == "ID")
                        {
                            UserRows[cnt].ID = Int32Parse(xa.Value);
                        }
                        else if (xa.Name == "SETID")
                        {
                            UserRows[cnt].SETID = xa.Value;
                        }
                        else if (xa.Name == "DID")
                        {
                            UserRows[cnt].DID = Int32Parse(xa.Value);
                        }
                        else if (xa.Name == "Online")
                        {
                            UserRows[cnt].Online = xa.Value;
                        }
                    }
                    cnt++;

                }
            }
            // Third pass: each SET element's ID attribute is matched against every user's SETID
            // list, and the SET's children are copied into each matching user.
            foreach (XElement x in nodes)
            {
                if (x.Name == "SET")
                {
                    foreach (XAttribute xa in x.Attributes())
                    {
                        if (xa.Name == "ID")
                        {
                            string szSetId = xa.Value;
                            IEnumerable<XNode> nodes2 = x.Elements();
                            for( int i=0;i<UserRows.Length; i++)
                            {
                                // Set IDs are compared as numbers, so " 7" or "07" matches "7".
                                // Any value that does not parse counts as 0, so such values also
                                // match a SET whose ID does not parse.
                                string [] set_id = UserRows[i].SETID.Split(new char[] { ',' });
                                for(int j=0;j<set_id.Length; j++)
                                {
                                    if(Int32Parse(set_id[j]) == Int32Parse(szSetId))
                                    {

                                        // A SET child may be AREA, JOBFUNCTION or PDA; other
                                        // children are skipped.
                                        foreach (XElement x2 in nodes2)
                                        {
                                            if (x2.Name == "AREA")
                                            {
                                                foreach (XElement x3 in x2.Elements())
                                                {
                                                    if (x3.Name == "PERMISSION")
                                                    {
                                                        string szName = "";
                                                        string szValue = "";
                                                        foreach (XAttribute xa3 in x3.Attributes())
                                                        {
                                                            if (xa3.Name == "NAME")
                                                            {
                                                                szName = xa3.Value;
                                                            }
                                                            if (xa3.Name == "VALUE")
                                                            {
                                                                szValue = xa3.Value;
                                                            }
                                                        }
                                                        // Area permissions are unique by name per user: when
                                                        // several sets give the same area, the first one
                                                        // read wins, together with its job functions.
                                                        bool found = false;
                                                        for (int k = 0; k < UserRows[i].Area.Count; k++)
                                                        {
                                                            if (UserRows[i].Area[k].Name == szName)
                                                            {
                                                                found = true;
                                                                break;
                                                            }
                                                        }
                                                        if (!found)
                                                        {
                                                            AreaPermission p = new AreaPermission();
                                                            UserRows[i].Area.Add(p);
                                                            p.Name = szName;
                                                            // Only a VALUE that reads "true" after trimming, in
                                                            // any letter case, turns the area on; anything else,
                                                            // including a missing VALUE, turns it off.
                                                            if (szValue.ToLower().Trim() == "true")
                                                            {
                                                                p.State = true;
                                                            }
                                                            else
                                                            {
                                                                p.State = false;
                                                            }

                                                            // JOBFUNCTION elements anywhere under this area
                                                            // permission are read, and any PERMISSION at any
                                                            // depth below them adds a job function to the area.
                                                            foreach (XElement x4 in x3.Descendants())
                                                            {
                                                                if (x4.Name == "JOBFUNCTION")
                                                                {
                                                                    foreach (XElement x5 in x4.Descendants())
                                                                    {
                                                                        if (x5.Name == "PERMISSION")
                                                                        {
                                                                            string szName2 = "";
                                                                            string szValue2 = "";
                                                                            string szId2 = "";
                                                                          
                                                                            foreach (XAttribute xa6 in x5.Attributes())
                                                                            {
                                                                                if (xa6.Name == "NAME")
                                                                                {
                                                                                    szName2 = xa6.Value;
                                                                                }
                                                                                if (xa6.Name == "VALUE")
                                                                                {
                                                                                    szValue2 = xa6.Value;
                                                                                }
                                                                                if(xa6.Name == "ID")
                                                                                {
                                                                                    szId2 = xa6.Value;
                                                                                }
                                                                            }
                                                                          
                                                                            {
                                                                                {
                                                                                    bool found2 = false;
                                                                                    for (int l = 0; l < p.JF.Count; l++)
                                                                                    {
                                                                                        if (p.JF[l].Name == szName2)
                                                                                        {
                                                                                            found2 = true;
                                                                                            break;
                                                                                        }
                                                                                    }
                                                                                    // Within one area, job functions are unique by name;
                                                                                    // later duplicates are skipped.
                                                                                    if (!found2)
                                                                                    {
                                                                                        JobFunctionPermission p2 = new JobFunctionPermission();
                                                                                        p.JF.Add(p2);
                                                                                        p2.Name = szName2;
                                                                                        p2.State = Int32Parse( szValue2);
                                                                                        p2.ID = Int32Parse(szId2);
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                    }
                                                }
                                            }
                                            // Job functions directly under the SET go into the
                                            // user's own JF list, again unique by name with the
                                            // first one kept.
                                            if (x2.Name == "JOBFUNCTION")
                                            {
                                                foreach (XElement x3 in x2.Descendants())
                                                {
                                                    if (x3.Name == "PERMISSION")
                                                    {
                                                        string szName = "";
                                                        string szValue = "";
                                                        string szID = "";
                                                        foreach (XAttribute xa3 in x3.Attributes())
                                                        {
                                                            if (xa3.Name == "NAME")
                                                            {
                                                                szName = xa3.Value;
                                                            }
                                                            if (xa3.Name == "VALUE")
                                                            {
                                                                szValue = xa3.Value;
                                                            }
                                                            if (xa3.Name == "ID")
                                                            {
                                                                szID = xa3.Value;
                                                            }
                                                        }

                                                        {
                                                            {
                                                                bool found2 = false;
                                                                for (int l = 0; l < UserRows[i].JF.Count; l++)
                                                                {
                                                                    if (UserRows[i].JF[l].Name == szName)
                                                                    {
                                                                        found2 = true;
                                                                        break;
                                                                    }
                                                                }
                                                                if (!found2)
                                                                {
                                                                    JobFunctionPermission p2 = new JobFunctionPermission();
                                                                    UserRows[i].JF.Add(p2);
                                                                    p2.Name = szName;
                                                                    p2.State = Int32Parse(szValue);
                                                                    p2.ID = Int32Parse(szID);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // PDA permissions are matched by exact name to the
                                            // User int fields; other names are ignored. These
                                            // fields are overwritten each time, so the last
                                            // matching set read decides the value, while area and
                                            // job function entries keep the first one.
                                            if (x2.Name == "PDA")
                                            {
                                                foreach (XElement x3 in x2.Descendants())
                                                {
                                                    if (x3.Name == "PERMISSION")
                                                    {
                                                        string szName = "";
                                                        string szValue = "";
                                                        foreach (XAttribute xa3 in x3.Attributes())
                                                        {
                                                            if (xa3.Name == "NAME")
                                                            {
                                                                szName = xa3.Value;
                                                            }
                                                            if (xa3.Name == "VALUE")
                                                            {
                                                                szValue = xa3.Value;
                                                            }
                                                        }
                                                        if (szName == "Care Plans")
                                                        {
                                                            UserRows[i].CarePlans = Int32Parse(szValue);
                                                        }
                                                        if (szName == "Risk Assessments")
                                                        {
                                                            UserRows[i].RiskAssessments = Int32Parse(szValue);
                                                        }
                                                        if (szName == "Health Assessments")
                                                        {
                                                            UserRows[i].HealthAssessments = Int32Parse(szValue);
                                                        }
                                                        if (szName == "Body Map")
                                                        {
                                                            UserRows[i].BodyMap = Int32Parse(szValue);
                                                        }
                                                        if (szName == "Social Care")
                                                        {
                                                            UserRows[i].SocialCare = Int32Parse(szValue);
                                                        }
                                                        if (szName == "Readings")
                                                        {
                                                            UserRows[i].Readings = Int32Parse(szValue);
                                                        }
                                                        if (szName == "Staff Details")
                                                        {
                                                            UserRows[i].StaffDetails = Int32Parse(szValue);
                                                        }
                                                        if (szName == "DCM")
                                                        {
                                                            UserRows[i].DCM = Int32Parse(szValue);
                                                        }
                                                        if (szName == "Rota")
                                                        {
                                                            UserRows[i].Rota = Int32Parse(szValue);
                                                        }
                                                        if (szName == "Evaluations")
                                                        {
                                                            UserRows[i].Evaluations = Int32Parse(szValue);
                                                        }
                                                        if (szName == "Messages")
                                                        {
                                                            UserRows[i].Messages = Int32Parse(szValue);
                                                        }
                                                        if (szName == "Optimised")
                                                        {
                                                            UserRows[i].Optimised = Int32Parse(szValue);
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
