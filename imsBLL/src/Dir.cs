/*
 * Loads one Dirs row by ID and returns null when none matches. The returned ID is the argument
 * itself, not the stored column.
 */
using System;
using System.Data;

namespace ims.BLL
{
    /// <summary>记录所在的目录（Dirs表）</summary>
    public static class Dir
    {
        public static Model.Dir getDirById(int dirid)
        {
            DataTable dt = ims.DAL.Db.Query("SELECT ID, DirName, ParentID FROM Dirs WHERE ID=@p0", dirid);
            if (dt.Rows.Count == 0)
                return null;
            return new Model.Dir { ID = dirid, DirName = (string)dt.Rows[0][1], ParentID = Convert.ToInt32(dt.Rows[0][2]) };
        }
    }
}
