/*
 * Collects the groups to export and writes computer-to-group membership lines to groups.csv in the
 * output directory. AddDesiredGroup registers a site and group pair with its local ID and files it
 * under static or dynamic. Write translates a pair into that ID, and Finish closes the file once.
 */
using System.Collections.Generic;
using System.IO;

namespace QUABEVIA
{
    public class GroupsWriter
    {
        private StreamWriter GroupsFile;
        public List<GroupSpec> DesiredGroups;
        public List<GroupSpec> DesiredDynGroups;
        public List<GroupSpec> DesiredStaticGroups;
        private Dictionary<GroupSpec, long> GroupMap;
        private bool isClosedFlag;

        public GroupsWriter(string outputDirectory)
        {
            GroupsFile = new StreamWriter(Path.Combine(outputDirectory, "groups.csv"));
            this.DesiredGroups = new List<GroupSpec>();
            this.DesiredDynGroups = new List<GroupSpec>();
            this.DesiredStaticGroups = new List<GroupSpec>();
            this.GroupMap = new Dictionary<GroupSpec,long>();
            this.isClosedFlag = false;
        }

        public void AddDesiredGroup(long id, int siteID, int groupID, bool isStatic)
        {
            GroupSpec g = new GroupSpec(siteID, groupID);
            DesiredGroups.Add(g);
            if (isStatic) DesiredStaticGroups.Add(g);
            else DesiredDynGroups.Add(g);
            // A pair added twice is listed twice, and the map keeps the ID from the later call.
            GroupMap[g] = id;
        }

        public void Write(long computerID, int siteID, int groupID)
        {
            GroupSpec g = new GroupSpec(siteID, groupID);
            // A pair that was never registered throws KeyNotFoundException.
            long ourGroupID = GroupMap[g];

            // Each line is the computer ID, a tab and the local group ID; computer 42 in group 7
            // gives 42, tab, 7, newline.
            GroupsFile.Write(computerID.ToString() + "\t" + ourGroupID.ToString() + "\n");
        }

        public void Finish()
        {
            if (!this.isClosedFlag)
            {
                GroupsFile.Close();
                this.isClosedFlag = true;
            }
        }
    }
}
