/*
 * Writes Excel XML spreadsheet (SpreadsheetML) workbooks with an .xls extension into
 * App_Data\Temp. The workbook is built from one templet's records, from items grouped by templet,
 * or as a blank header-only import sheet. Each builder starts from GenerateExcelDoc, which
 * supplies the Workbook root and its styles, then appends Worksheet, Column, header Row and data
 * Row elements, reading the spreadsheet namespace back from the root. Data cells go through the
 * AppendCell overloads; the Field overload turns each stored value into typed cell text and
 * returns the stored names of linked files. When any names were collected, ZipExcelFiles packs the
 * sheet and those files into a zip and deletes the sheet.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Data;
using System.Web;
using System.Text.RegularExpressions;
using ims.Model;
using ims.DAL;

using System.Collections.Specialized;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ims.Common;

namespace ims.BLL
{
    /// <summary>
    /// All members are static and share no fields. Each builder passes one XmlDocument, its
    /// Workbook element and the namespace string through the helper calls, and resolves paths
    /// through the current web request, so a live HttpContext is needed.
    /// </summary>
    public static class ExcelHelper
    {
        /// <summary>
        /// Exports every record of one templet. The visible fields come first, then the system
        /// columns 目录 (only with a default directory), 保密级别, 更新人, 更新时间 and ID. Returns the .xls, or
        /// a .zip holding it plus every attached file when a 文件 or 图片 cell names one.
        /// </summary>
        public static FileInfo ToExcel(int tid)
        {
            XmlDocument xmldoc = GenerateExcelDoc();
            // The namespace is read back from the Workbook's xmlns attribute, so every attribute
            // set with urnSheet below lands in the same namespace GenerateExcelDoc declared.
            XmlElement xmlwb = (XmlElement)xmldoc.GetElementsByTagName("Workbook")[0];
            string urnSheet = xmlwb.GetAttribute("xmlns");

            //创建相应的Excel文档
            ims.Model.Templet templet = ims.DAL.Templet.getTempletById(tid);
            string name = templet.Name;
            // The processed name feeds both the output path and the sheet names below.
            name = funcs.SpecificCharsProcess(name, funcs.SpecificCharsClass.All, funcs.SpecificCharsProcessMode.Replace);
            // A DefaultDir of -1 or below means no 目录 column; the same flag later decides whether
            // each row reads DirID.
            bool enDir = templet.DefaultDir > -1;
            ims.Model.Dir dir;

            DataTable table = ims.DAL.Templet.getFullDataTable(tid);
            // One header row plus at most 65535 records keeps a sheet to 65536 rows. Worked: 70000
            // records give ceil(70000 / 65535) = 2 sheets, the first holding records 0 to 65534
            // and the second 65535 to 69999.
            int maxRecords = 65535;
            // With zero records there is still one sheet, holding the header row alone.
            int loops = Math.Max(1, (int)Math.Ceiling((double)table.Rows.Count / maxRecords));
            // Two exports of the same templet write the same path, so the later save replaces the
            // earlier file.
            string xlsPath = HttpContext.Current.Server.MapPath("~/App_Data") + "\\Temp\\" + name + ".xls";

            // Shared across all sheets: each pair is (is picture, stored file name). A name is
            // added once, compared case-sensitively in this overload, and the list decides which
            // files ZipExcelFiles copies.
            List<KeyValuePair<bool, string>> fileNames = new List<KeyValuePair<bool,string>>(16);//记录所有附件、图片的名称
            List<KeyValuePair<bool, string>> link_names;

            //生成xml文档
            List<ims.Model.Field> fields = ims.DAL.Field.getFields(tid, false, true);//去除隐藏字段
            // Sorting once before the loop gives every sheet the same column order, which the
            // Column, header and data loops all rely on.
            Field.SortFields(fields, LayoutType.Seperated);
            for (int i = 0; i < loops; i++)
            {
                int colWidth;

                XmlElement xmlst = xmldoc.CreateElement("Worksheet");
                // Full-width and ASCII colons become spaces, and a numbered suffix is added only
                // when the data spans several sheets, e.g. "Name(1)" and "Name(2)".
                xmlst.SetAttribute("Name", urnSheet, Regex.Replace(name, @"：|:", " ") + (loops > 1 ? "(" + (i + 1) + ")" : ""));
                xmlwb.AppendChild(xmlst);

                XmlElement xmltb = xmldoc.CreateElement("Table");
                xmltb.SetAttribute("DefaultRowHeight", urnSheet, "14.25");
                xmlst.AppendChild(xmltb);

                // colNames collects the header texts in column order: field names here, system
                // names appended after their Column elements are written.
                StringCollection colNames = new StringCollection();
                fields.ForEach(f =>
                {
                    colNames.Add(f.Name);
                    // Each field's Column element is appended in the same order as colNames, so
                    // column N's width and style line up with header cell N and data cell N.
                    XmlElement xmlcol = xmldoc.CreateElement("Column");
                    xmlcol.SetAttribute("AutoFitWidth", urnSheet, "1");
                    // 文件 and 图片 columns get a fixed width of 155 here, so their
                    // getMinWidth value of 120 matters only for the blank import sheet.
                    if (f.DataType == DataType.图片 || f.DataType == DataType.文件)
                        xmlcol.SetAttribute("Width", urnSheet, "155");
                    else
                    {
                        // Worked: a header text width of 40 gives 47 after the 1.185 factor; a
                        // field whose getMinWidth is 66 is raised to 66, and 66 / 1.33 + 4 = 53.6
                        // truncates to a width of 53.
                        colWidth = (int)(funcs.getStringWidth(f.Name) * 1.185);//给字符串宽度增加15%
                        colWidth = Math.Max(colWidth, getMinWidth(f));
                        xmlcol.SetAttribute("Width", urnSheet, ((int)(colWidth / 1.33 + 4)).ToString());
                    }

                    // && binds tighter than ||. So a 文本 field is left-aligned only when it uses
                    // the editor or is longer than 12, while the other listed types always are.
                    if (f.DataType == DataType.文本 && (f.EnEditor || f.ContentLen > 12) ||
                        f.DataType == DataType.特殊文本 || f.DataType == DataType.多选列表 || f.DataType == DataType.文件 || f.DataType == DataType.图片)
                        xmlcol.SetAttribute("StyleID", urnSheet, "Left");
                    else if (ims.DAL.Field.getDbtype(f) == DbType.DateTime)
                        xmlcol.SetAttribute("StyleID", urnSheet, f.DateTimeType.ToString());

                    // A date column's StyleID names the Day, Second or Minute style of the same ID
                    // built in GenerateExcelDoc.
                    xmltb.AppendChild(xmlcol);
                });

                // The row loop below appends system cells under the same conditions and in the
                // same order as this list, keeping them under their headers.
                StringCollection systems = new StringCollection();
                if (enDir)
                    systems.Add("目录");
                foreach (string str in new string[] { "保密级别", "更新人", "更新时间", "ID" })
                    systems.Add(str);

                foreach(string str in systems)
                {
                    // 目录 uses a fixed 76 instead of its text width, which becomes 76 / 1.33 + 4 =
                    // 61 after truncation.
                    if (str == "目录")
                        colWidth = 76;
                    else
                        colWidth = (int)(funcs.getStringWidth(str) * 1.185);//给字符串宽度增加15%
                    XmlElement xmlcol = xmldoc.CreateElement("Column");
                    xmlcol.SetAttribute("AutoFitWidth", urnSheet, "1");
                    xmlcol.SetAttribute("Width", urnSheet, ((int)(colWidth / 1.33 + 4)).ToString());
                    // 更新时间 cells are written as DateTime data, so this Minute style shows them
                    // down to the minute.
                    if (str == "更新时间")
                        xmlcol.SetAttribute("StyleID", urnSheet, DateTimeType.Minute.ToString());

                    xmltb.AppendChild(xmlcol);
                }

                // The header row takes the bold, centered Header style; its cells below are plain
                // String data in colNames order.
                XmlElement xmlrw = xmldoc.CreateElement("Row");
                xmlrw.SetAttribute("StyleID", urnSheet, "Header");
                xmltb.AppendChild(xmlrw);
                foreach (string str in systems)
                    colNames.Add(str);

                foreach (string colName in colNames)
                {
                    XmlElement xmlcel = xmldoc.CreateElement("Cell");
                    xmlrw.AppendChild(xmlcel);

                    XmlElement xmldb = xmldoc.CreateElement("Data");
                    xmldb.SetAttribute("Type", urnSheet, "String");
                    XmlText xmltxt = xmldoc.CreateTextNode(colName);
                    xmldb.AppendChild(xmltxt);

                    xmlcel.AppendChild(xmldb);
                }

                //添加记录
                int startRecNO = i * maxRecords, endRecNO = Math.Min(startRecNO + maxRecords - 1, table.Rows.Count - 1);
                // endRecNO is clamped to the last row index. With zero records it is -1, so no
                // data rows are added and the sheet keeps only its header.
                for (int j = startRecNO; j <= endRecNO; j++)
                {
                    xmlrw = xmldoc.CreateElement("Row");
                    xmltb.AppendChild(xmlrw);

                    foreach (ims.Model.Field f in fields)
                    {
                        // The table value is looked up by FieldName while the header shows f.Name.
                        // This overload adds exactly one cell and returns names only for 文件 or 图片
                        // values with a valid item.
                        link_names = AppendCell(xmldoc, xmlrw, urnSheet, f, table.Rows[j][f.FieldName]);
                        if (link_names != null)
                        {
                            foreach (KeyValuePair<bool, string> kvp in link_names)
                                if (!fileNames.Exists(item => item.Value == kvp.Value))
                                    fileNames.Add(kvp);
                        }
                    }
                    if (enDir)
                    {
                        // DirID must be an int column for the cast. A missing directory shows as
                        // 未知 instead of dropping the cell, which keeps the later cells aligned.
                        dir = Dir.getDirById((int)table.Rows[j]["DirID"]);
                        AppendCell(xmldoc, xmlrw, urnSheet, "String", dir != null ? dir.DirName : "未知");
                    }
                    // The casts expect SecLevel as byte, LastMender as string, LastModified as
                    // DateTime and ID as int; any other stored type makes the unboxing cast throw.
                    AppendCell(xmldoc, xmlrw, urnSheet, "Number", ((byte)table.Rows[j]["SecLevel"]).ToString());
                    AppendCell(xmldoc, xmlrw, urnSheet, "String", (string)table.Rows[j]["LastMender"]);
                    // Dates are written as yyyy-MM-ddTHH:mm:ss text, the form SpreadsheetML
                    // DateTime data uses; the column's Minute style controls how they display.
                    AppendCell(xmldoc, xmlrw, urnSheet, "DateTime", ((DateTime)table.Rows[j]["LastModified"]).ToString("yyyy-MM-ddTHH:mm:ss"));
                    AppendCell(xmldoc, xmlrw, urnSheet, "Number", ((int)table.Rows[j]["ID"]).ToString());
                }
            }
            // All sheets are saved in one call after the loop, so an exception midway writes no
            // new file.
            xmldoc.Save(xlsPath);

            // With any linked file collected, the saved .xls is packed into a zip and then
            // deleted; otherwise the .xls itself is returned.
            return fileNames.Count > 0 ? ZipExcelFiles(xlsPath, fileNames) : new FileInfo(xlsPath);
        }

        /// <summary>
        /// Exports chosen items that may belong to several templets, giving each templet its own
        /// sheet or sheets. hiddenCols removes fields only when there is a single templet, but it
        /// hides 保密级别, 更新人 and 更新时间 in every case; 目录 follows each templet's DefaultDir, and ID is
        /// always added.
        /// </summary>
        public static FileInfo ToExcel(List<ims.Model.ObjItem> objItems, StringCollection hiddenCols, string xlsName)
        {
            //分类
            XmlDocument xmldoc = GenerateExcelDoc();
            XmlElement xmlwb = (XmlElement)xmldoc.GetElementsByTagName("Workbook")[0];
            string urnSheet = xmlwb.GetAttribute("xmlns");

            Dictionary<int, List<ims.Model.ObjItem>> tid_objItems = new Dictionary<int, List<ims.Model.ObjItem>>(objItems.Count);
            // Grouping by TempletId leaves every group with at least one item, so loops below is
            // at least 1 and no group yields an empty sheet.
            objItems.ForEach(delegate (ims.Model.ObjItem objItem) {
                if(!tid_objItems.ContainsKey(objItem.TempletId))
                    tid_objItems.Add(objItem.TempletId, new List<ims.Model.ObjItem>(objItems.Count));
                tid_objItems[objItem.TempletId].Add(objItem);
            });

            //创建相应的Excel文档
            int maxRecords = 65535;
            // Here the file is named from the caller's xlsName, while each sheet is named from its
            // own templet.
            xlsName = funcs.SpecificCharsProcess(xlsName, funcs.SpecificCharsClass.All, funcs.SpecificCharsProcessMode.Replace);
            string xlsPath = HttpContext.Current.Server.MapPath("~/App_Data") + "\\Temp\\" + xlsName + ".xls";

            List<KeyValuePair<bool, string>> fileNames = new List<KeyValuePair<bool, string>>();//记录所有附件、图片的名称
            List<KeyValuePair<bool, string>> link_names;

            //生成xml文档
            foreach(KeyValuePair<int, List<ims.Model.ObjItem>> kvp in tid_objItems)
            {
                ims.Model.Templet templet = ims.DAL.Templet.getTempletById(kvp.Key);
                // Worked: a group of 3 items gives ceil(3 / 65535) = 1 sheet, named without a
                // suffix.
                int loops = (int)Math.Ceiling((double)kvp.Value.Count / maxRecords);

                // Hidden fields are included here, so a field stays unless it is named in
                // hiddenCols and only one templet is exported.
                List<ims.Model.Field> fields = ims.DAL.Field.getFields(templet.ID, true, true);//包含隐藏字段
                //单结构数据时，隐藏字段有效
                if (tid_objItems.Count == 1 && hiddenCols.Count > 0)
                    fields.RemoveAll(f => hiddenCols.Contains(f.FieldName));
                // hiddenCols is matched against the BaseAttribute names as text; these three flags
                // hold for the whole templet and drive both the header and the data cells below.
                bool enSecLevel = !hiddenCols.Contains(BaseAttribute.保密级别.ToString());
                bool enLastMender = !hiddenCols.Contains(BaseAttribute.最后修改人员.ToString());
                bool enLastModified = !hiddenCols.Contains(BaseAttribute.息录时间.ToString());
                Field.SortFields(fields, LayoutType.Seperated);

                for (int i = 0; i < loops; i++)
                {
                    int colWidth;

                    XmlElement xmlst = xmldoc.CreateElement("Worksheet");
                    // The templet name is processed like xlsName before the colon replacement, and
                    // the numbered suffix appears only when this templet spans several sheets.
                    xmlst.SetAttribute("Name", urnSheet, Regex.Replace(funcs.SpecificCharsProcess(templet.Name, funcs.SpecificCharsClass.All, funcs.SpecificCharsProcessMode.Replace), @"：|:", " ") + (loops > 1 ? "(" + (i + 1) + ")" : ""));
                    xmlwb.AppendChild(xmlst);

                    XmlElement xmltb = xmldoc.CreateElement("Table");
                    xmltb.SetAttribute("DefaultRowHeight", urnSheet, "14.25");
                    xmlst.AppendChild(xmltb);

                    StringCollection colNames = new StringCollection();
                    // Widths and alignment follow the same rules as the single-templet overload,
                    // so both exports lay out fields alike.
                    fields.ForEach(f =>
                    {
                        colNames.Add(f.Name);

                        XmlElement xmlcol = xmldoc.CreateElement("Column");
                        xmlcol.SetAttribute("AutoFitWidth", urnSheet, "1");
                        if (f.DataType == DataType.图片 || f.DataType == DataType.文件)
                            xmlcol.SetAttribute("Width", urnSheet, "155");
                        else
                        {
                            colWidth = (int)(funcs.getStringWidth(f.Name) * 1.185);//给字符串宽度增加15%
                            colWidth = Math.Max(colWidth, getMinWidth(f));
                            xmlcol.SetAttribute("Width", urnSheet, ((int)(colWidth / 1.33 + 4)).ToString());
                        }
                        if(f.DataType == DataType.文本 && (f.EnEditor || f.ContentLen > 12) || 
                            f.DataType == DataType.特殊文本 || f.DataType == DataType.多选列表 || f.DataType == DataType.文件 || f.DataType == DataType.图片)
                            xmlcol.SetAttribute("StyleID", urnSheet, "Left");
                        else if (ims.DAL.Field.getDbtype(f) == DbType.DateTime)
                            xmlcol.SetAttribute("StyleID", urnSheet, f.DateTimeType.ToString());

                        xmltb.AppendChild(xmlcol);
                    });

                    // The order here is 保密级别, 更新人, 更新时间, then 目录 and ID last; the data loop
                    // appends cells under the same conditions in the same order.
                    StringCollection systems = new StringCollection();
                    if (enSecLevel)
                        systems.Add("保密级别");
                    if (enLastMender)
                        systems.Add("更新人");
                    if (enLastModified)
                        systems.Add("更新时间");
                    if (templet.DefaultDir > -1)
                        systems.Add("目录");
                    systems.Add("ID");

                    foreach (string str in systems)
                    {
                        if (str == "目录")
                            colWidth = 76;
                        else
                            colWidth = (int)(funcs.getStringWidth(str) * 1.185);//给字符串宽度增加15%
                        XmlElement xmlcol = xmldoc.CreateElement("Column");
                        xmlcol.SetAttribute("AutoFitWidth", urnSheet, "1");
                        xmlcol.SetAttribute("Width", urnSheet, ((int)(colWidth / 1.33 + 4)).ToString());
                        if (str == "更新时间")
                            xmlcol.SetAttribute("StyleID", urnSheet, DateTimeType.Minute.ToString());

                        xmltb.AppendChild(xmlcol);
                    }

                    XmlElement xmlrw = xmldoc.CreateElement("Row");
                    xmlrw.SetAttribute("StyleID", urnSheet, "Header");
                    xmltb.AppendChild(xmlrw);

                    foreach (string s in systems)
                        colNames.Add(s);
                    foreach (string colName in colNames)
                    {
                        XmlElement xmlCell = xmldoc.CreateElement("Cell");
                        xmlrw.AppendChild(xmlCell);

                        XmlElement xmlData = xmldoc.CreateElement("Data");
                        xmlData.SetAttribute("Type", urnSheet, "String");
                        XmlText xmlText = xmldoc.CreateTextNode(colName);
                        xmlData.AppendChild(xmlText);

                        xmlCell.AppendChild(xmlData);
                    }

                    //添加记录
                    int startRecNO = i * maxRecords, endRecNO = Math.Min(startRecNO + maxRecords - 1, kvp.Value.Count - 1);
                    // j indexes this group's list, not the caller's original list, and runs over
                    // the slice for sheet i.
                    for(int j = startRecNO; j <= endRecNO; j++)
                    {
                        xmlrw = xmldoc.CreateElement("Row");
                        xmltb.AppendChild(xmlrw);

                        foreach(ims.Model.Field f in fields)
                        {
                            // Values are read from the item's Data by Field object rather than by
                            // column name.
                            link_names = AppendCell(xmldoc, xmlrw, urnSheet, f, kvp.Value[j].Data[f]);
                            if(link_names != null)
                            {
                                // Duplicates are matched by stored name ignoring case. The first
                                // pair seen is kept, so its picture flag decides which upload
                                // folder the file is read from.
                                foreach(KeyValuePair<bool, string> kvp1 in link_names)
                                    if (!fileNames.Exists(item => item.Value.Equals(kvp1.Value, StringComparison.OrdinalIgnoreCase)))
                                        fileNames.Add(kvp1);
                            }
                        }
                        if (enSecLevel)
                            AppendCell(xmldoc, xmlrw, urnSheet, "Number", kvp.Value[j].SecLevel.ToString());
                        if (enLastMender)
                            AppendCell(xmldoc, xmlrw, urnSheet, "String", kvp.Value[j].LastMender);
                        if (enLastModified)
                            AppendCell(xmldoc, xmlrw, urnSheet, "DateTime", kvp.Value[j].LastModified.ToString("yyyy-MM-ddTHH:mm:ss"));
                        if (templet.DefaultDir > -1)
                        {
                            // A missing directory shows as 未知 so the ID cell still lands in the
                            // last column.
                            ims.Model.Dir dir = Dir.getDirById(kvp.Value[j].DirId);
                            AppendCell(xmldoc, xmlrw, urnSheet, "String", dir != null ? dir.DirName : "未知");
                        }
                        AppendCell(xmldoc, xmlrw, urnSheet, "Number", kvp.Value[j].ID.ToString());
                    }
                }
            }
            xmldoc.Save(xlsPath);

            return fileNames.Count > 0 ? ZipExcelFiles(xlsPath, fileNames) : new FileInfo(xlsPath);
        }

        /// <summary>
        /// Builds a zip beside the .xls with the same base name, holding the sheet under Excel/ and
        /// each linked file under Files/, so a ..\Files\name link from the sheet reaches the file
        /// after extraction. The .xls is deleted whether zipping succeeds or fails.
        /// </summary>
        private static FileInfo ZipExcelFiles(string xlsPath, List<KeyValuePair<bool, string>> files)//<是否是图片, 文件名>
        {
            //建立压缩文件
            string zipName = Path.ChangeExtension(xlsPath, "zip");
            try
            {
                using (ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(zipName)))
                {
                    ICSharpCode.SharpZipLib.Zip.ZipEntry entry;

                    // Folder entries are written first; the trailing slash marks the entry as a
                    // directory in the zip.
                    entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry("Excel/");
                    entry.DateTime = DateTime.Now;
                    zipStream.PutNextEntry(entry);
                    zipStream.Flush();

                    // Level 1 compression applies to the entries after this call; the folder
                    // entries carry no data.
                    zipStream.SetLevel(1);
                    ICSharpCode.SharpZipLib.Checksum.Crc32 crc32 = new ICSharpCode.SharpZipLib.Checksum.Crc32();

                    // The whole file is read into memory so its size and CRC can be set on the
                    // entry before PutNextEntry writes the entry header.
                    FileStream fileStream = File.OpenRead(xlsPath);
                    Byte[] buffer = new Byte[fileStream.Length];
                    fileStream.Read(buffer, 0, buffer.Length);
                    entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry("Excel/" + Path.GetFileName(xlsPath));
                    entry.DateTime = File.GetLastWriteTime(xlsPath);
                    entry.Size = fileStream.Length;
                    fileStream.Close();
                    crc32.Reset();
                    crc32.Update(buffer);
                    entry.Crc = crc32.Value;
                    zipStream.PutNextEntry(entry);
                    zipStream.Write(buffer, 0, buffer.Length);

                    entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry("Files/");
                    entry.DateTime = DateTime.Now;
                    zipStream.PutNextEntry(entry);
                    zipStream.Flush();

                    string sPath, webPath = HttpContext.Current.Server.MapPath("~/");
                    foreach (KeyValuePair<bool, string> kvp in files)
                    {
                        // A true key marks a name from a 图片 field, read from UploadPicts,
                        // otherwise from UploadFiles, under a folder named after the database
                        // type. A missing file is skipped, so the zip can hold fewer files than
                        // the sheet links to.
                        sPath = webPath + (kvp.Key ? "UploadPicts" : "UploadFiles") + "\\" + ims.DAL.Comm.Vars.DatabaseType.ToString() + "\\" + kvp.Value;
                        if (!File.Exists(sPath))
                            continue;
                        fileStream = File.OpenRead(sPath);
                        buffer = new Byte[fileStream.Length];
                        fileStream.Read(buffer, 0, buffer.Length);
                        entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry("Files/" + kvp.Value);
                        entry.DateTime = File.GetLastWriteTime(sPath);
                        entry.Size = fileStream.Length;
                        fileStream.Close();
                        crc32.Reset();
                        crc32.Update(buffer);
                        entry.Crc = crc32.Value;
                        zipStream.PutNextEntry(entry);
                        zipStream.Write(buffer, 0, buffer.Length);
                    }

                    // Finish writes the zip's central directory before the using block disposes
                    // the stream.
                    zipStream.Finish();
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a general Exception carrying the original message,
                // and the finally block still removes the .xls.
                throw new Exception("生成压缩包失败：" + ex.Message.Replace(@"\", @"\\"));
            }
            finally
            {
                // This also runs on success, so afterwards only the zip remains and the returned
                // FileInfo points at it.
                File.Delete(xlsPath);
            }
            return new FileInfo(zipName);
        }

        /// <summary>
        /// This builds a blank import sheet with a single header row. Dynamic, 自动编号 and 变量
        /// fields are removed, and only 保密级别 is added as a system column.
        /// </summary>
        public static FileInfo MakeExcelTemplet(int tid)
        {
            //创建xml文档
            XmlDocument xmldoc = GenerateExcelDoc();
            XmlElement xmlwb = (XmlElement)xmldoc.GetElementsByTagName("Workbook")[0];
            string urnSheet = xmlwb.GetAttribute("xmlns");

            // The name comes from one attribute lookup cast to string and is processed as in
            // ToExcel. With the same App_Data\Temp scheme, this template and an export of the same
            // templet share a file path.
            string name = (string)ims.DAL.Templet.getAttribute(tid, "Name");
            name = funcs.SpecificCharsProcess(name, funcs.SpecificCharsClass.All, funcs.SpecificCharsProcessMode.Replace);
            string xlsPath = HttpContext.Current.Server.MapPath("~/App_Data") + "\\Temp\\" + name + ".xls";

            List<ims.Model.Field> fields = ims.DAL.Field.getFields(tid, false, false);
            // Removal happens before sorting, so SortFields orders only the columns that appear in
            // the sheet and colNames matches the Column elements.
            fields.RemoveAll(f => f.IsDynamicType || f.DataType == DataType.自动编号 || f.DataType == DataType.变量);
            Field.SortFields(fields, LayoutType.Seperated);

            XmlElement xmlst = xmldoc.CreateElement("Worksheet");
            xmlst.SetAttribute("Name", urnSheet, name);
            xmlwb.AppendChild(xmlst);

            XmlElement xmltb = xmldoc.CreateElement("Table");
            xmltb.SetAttribute("DefaultRowHeight", urnSheet, "14.25");
            xmlst.AppendChild(xmltb);

            //添加列
            StringCollection colNames = new StringCollection();
            fields.ForEach(f =>
            {
                colNames.Add(f.Name);
                int colWidth = (int)(funcs.getStringWidth(f.Name) * 1.185);//给字符串宽度增加15%
                colWidth = Math.Max(colWidth, getMinWidth(f));
                XmlElement xmlcol = xmldoc.CreateElement("Column");
                xmlcol.SetAttribute("AutoFitWidth", urnSheet, "1");
                xmlcol.SetAttribute("Width", urnSheet, ((int)(colWidth / 1.33 + 4)).ToString());
                if (f.DataType == DataType.文本 && (f.EnEditor || f.ContentLen > 12) ||
                    f.DataType == DataType.特殊文本 || f.DataType == DataType.多选列表 || f.DataType == DataType.文件 || f.DataType == DataType.图片)
                    xmlcol.SetAttribute("StyleID", urnSheet, "Left");
                else if (ims.DAL.Field.getDbtype(f) == DbType.DateTime)
                    xmlcol.SetAttribute("StyleID", urnSheet, f.DateTimeType.ToString());
                xmltb.AppendChild(xmlcol);
            });
            // 保密级别 is the only system column, placed after all fields, with no StyleID of its own.
            string[] systems = new string[] { "保密级别" };
            foreach (string str in systems)
            {
                int colWidth = (int)(funcs.getStringWidth(str) * 1.185);//给字符串宽度增加15%
                XmlElement xmlcol = xmldoc.CreateElement("Column");
                xmlcol.SetAttribute("AutoFitWidth", urnSheet, "1");
                xmlcol.SetAttribute("Width", urnSheet, ((int)(colWidth / 1.33 + 4)).ToString());
                xmltb.AppendChild(xmlcol);
            }

            //添加第一行
            XmlElement xmlRow = xmldoc.CreateElement("Row");
            xmlRow.SetAttribute("StyleID", urnSheet, "Header");
            xmltb.AppendChild(xmlRow);
            foreach (string s in systems)
                colNames.Add(s);
            foreach (string colName in colNames)
            {
                XmlElement xmlCell = xmldoc.CreateElement("Cell");
                xmlRow.AppendChild(xmlCell);

                XmlElement xmlData = xmldoc.CreateElement("Data");
                xmlData.SetAttribute("Type", urnSheet, "String");
                XmlText xmlText = xmldoc.CreateTextNode(colName);
                xmlData.AppendChild(xmlText);

                xmlCell.AppendChild(xmlData);
            }

            // The template is never zipped, since a header-only sheet references no files.
            xmldoc.Save(xlsPath);

            return new FileInfo(xlsPath);
        }

        /// <summary>
        /// Creates the empty workbook every builder starts from: an XML declaration, the
        /// mso-application instruction that marks the file as an Excel spreadsheet, the Workbook
        /// root with its namespace declarations, and a Styles block. Callers then append Worksheet
        /// elements to the Workbook.
        /// </summary>
        private static XmlDocument GenerateExcelDoc()
        {
            XmlDocument xmldoc = new XmlDocument();
            // Saved without indentation, so an empty cell's Data stays empty (Mono indents an empty text node).
            xmldoc.PreserveWhitespace = true;

            //创建DECLARATION
            XmlNode xmldecl = xmldoc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
            xmldoc.AppendChild(xmldecl);
            XmlProcessingInstruction xmlpi = xmldoc.CreateProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
            xmldoc.AppendChild(xmlpi);

            // The default namespace and the ss prefix both map to this URN, so the unprefixed
            // elements and the attributes set with urnSheet share one namespace.
            string urnSheet = "urn:schemas-microsoft-com:office:spreadsheet";
            XmlElement xmlwb = xmldoc.CreateElement("Workbook");
            xmlwb.SetAttribute("xmlns", urnSheet);
            xmlwb.SetAttribute("xmlns:o", "urn:schemas-microsoft-com:office:office");
            xmlwb.SetAttribute("xmlns:x", "urn:schemas-microsoft-com:office:excel");
            xmlwb.SetAttribute("xmlns:ss", urnSheet);
            xmlwb.SetAttribute("xmlns:html", "http://www.w3.org/TR/REC-html40");
            xmldoc.AppendChild(xmlwb);

            XmlElement xmlsts = xmldoc.CreateElement("Styles");
            xmlwb.AppendChild(xmlsts);

            KeyValuePair<string, KeyValuePair<string, string>[]> kvpFont = new KeyValuePair<string, KeyValuePair<string, string>[]>(
                    "Font", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("FontName", "宋体"), new KeyValuePair<string, string>("Size", "9") });
            KeyValuePair<string, KeyValuePair<string, string>[]> kvpAlign = new KeyValuePair<string, KeyValuePair<string, string>[]>(
                    "Alignment", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Horizontal", "Center"), new KeyValuePair<string, string>("Vertical", "Top") });
            // Default: 宋体 at size 9, centered horizontally and aligned to the top; it covers any
            // cell without a StyleID.
            AppendStyle(xmldoc, xmlsts, urnSheet, "Default", kvpFont, kvpAlign);

            kvpFont = new KeyValuePair<string, KeyValuePair<string, string>[]>(
                    "Font", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Bold", "1") });
            kvpAlign = new KeyValuePair<string, KeyValuePair<string, string>[]>(
                    "Alignment", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Horizontal", "Center"), new KeyValuePair<string, string>("Vertical", "Center") });
            // Header is bold and centered both ways, used only by header rows.
            AppendStyle(xmldoc, xmlsts, urnSheet, "Header", kvpFont, kvpAlign);
            // Date styles are keyed by DateTimeType names, which is how date columns find them
            // through f.DateTimeType.ToString(); the backslashes in each format make the dashes
            // and space literal.
            AppendStyle(xmldoc, xmlsts, urnSheet, DateTimeType.Day.ToString(),//日期格式
                new KeyValuePair<string, KeyValuePair<string, string>[]>(
                    "NumberFormat", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Format", @"yyyy\-mm\-dd;@") }));
            AppendStyle(xmldoc, xmlsts, urnSheet, DateTimeType.Second.ToString(),//日期格式
                new KeyValuePair<string, KeyValuePair<string, string>[]>(
                    "NumberFormat", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Format", @"yyyy\-mm\-dd\ hh:mm:ss;@") }));
            AppendStyle(xmldoc, xmlsts, urnSheet, DateTimeType.Minute.ToString(),//日期格式
                new KeyValuePair<string, KeyValuePair<string, string>[]>(
                    "NumberFormat", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Format", @"yyyy\-mm\-dd\ hh:mm;@") }));
            AppendStyle(xmldoc, xmlsts, urnSheet, "Left",
                new KeyValuePair<string, KeyValuePair<string, string>[]>(
                    "Alignment", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Horizontal", "Left"), new KeyValuePair<string, string>("Vertical", "Top") }));
            // HyperLink is blue, single-underlined and left/top aligned; AppendLinkCell sets it on
            // each link cell.
            AppendStyle(xmldoc, xmlsts, urnSheet, "HyperLink",
                new KeyValuePair<string, KeyValuePair<string, string>[]>(
                    "Font", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Color", "#0000FF"), new KeyValuePair<string, string>("Underline", "Single") }),
                new KeyValuePair<string, KeyValuePair<string, string>[]>(
                    "Alignment", new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("Horizontal", "Left"), new KeyValuePair<string, string>("Vertical", "Top") }));
            return xmldoc;
        }

        /// <summary>
        /// Adds one Style with the given ID and, for each pair in eles, a child element named by
        /// its key whose attributes come from the inner pairs. Worked: ("Font", [("Bold", "1")])
        /// gives a Font child with Bold set to 1.
        /// </summary>
        private static void AppendStyle(XmlDocument xmldoc, XmlElement xmlsts, string urnSheet, string styleId, params KeyValuePair<string, KeyValuePair<string, string>[]>[] eles)
        {
            XmlElement xmlsty, xmleb;

            xmlsty = xmldoc.CreateElement("Style");
            xmlsty.SetAttribute("ID", urnSheet, styleId);
            xmlsts.AppendChild(xmlsty);

            foreach (KeyValuePair<string, KeyValuePair<string, string>[]> kvp in eles)
            {
                xmleb = xmldoc.CreateElement(kvp.Key);
                foreach (KeyValuePair<string, string> kvp1 in kvp.Value)
                    xmleb.SetAttribute(kvp1.Key, urnSheet, kvp1.Value);
                xmlsty.AppendChild(xmleb);
            }
        }

        /// <summary>
        /// Adds one Cell whose Data has the given type. Null or empty gives an empty text node and
        /// other values are trimmed, so " 5 " is stored as "5". No cell index is written, so each
        /// call fills the next column and callers must add exactly one cell per column in header
        /// order.
        /// </summary>
        private static void AppendCell(XmlDocument xmldoc, XmlElement xmlrw, string urnSheet, string strType, string value)
        {
            XmlElement xmlCell = xmldoc.CreateElement("Cell"), xmlData = xmldoc.CreateElement("Data");
            xmlData.SetAttribute("Type", urnSheet, strType);
            string sValue = string.IsNullOrEmpty(value) ? "" : value.Trim();
            xmlData.AppendChild(xmldoc.CreateTextNode(sValue));
            xmlCell.AppendChild(xmlData);

            xmlrw.AppendChild(xmlCell);
        }

        /// <summary>
        /// This returns the linked file names only for 文件 or 图片 cells with at least
        /// one valid entry, and null in every other case. DBNull or null gives an empty String
        /// cell.
        /// </summary>
        private static List<KeyValuePair<bool, string>> AppendCell(XmlDocument xmldoc, XmlElement xmlrw, string urnSpreadsheet, ims.Model.Field f, object value)
        {
            // These defaults are what a null value, and a 文件 or 图片 value with no valid item, end
            // up writing: an empty String cell.
            string strType = "String", strValue = "", link_href = null;
            if (!funcs.IsDbNullOrNull(value))
            {
                // Each case either sets strType and strValue or adds its own cell and returns; a
                // DataType missing from this switch throws, so any new type needs a case here.
                switch (f.DataType)
                {
                    case DataType.文本:
                    case DataType.超链接:
                    case DataType.特殊文本:
                    case DataType.自动编号:
                    case DataType.单选列表:
                        strValue = (string)value;
                        break;
                    case DataType.数字:
                    case DataType.公式:
                        //浮点数在数据库中存储的类型为DbType.Double；整型存储为DbType.Double、DbType.DateTime、DbType.Boolean
                        System.Data.DbType dbType = (DataType.数字 == f.DataType) ? System.Data.DbType.Double : (System.Data.DbType)f.Argument;
                        if (dbType == System.Data.DbType.Double)//如果是存储为DbType.Double
                        {
                            strType = "Number";
                            strValue = value.ToString();
                        }
                        else if (dbType == System.Data.DbType.DateTime)
                        {
                            strType = "DateTime";
                            strValue = ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                        else if (dbType == System.Data.DbType.Boolean)
                            strValue = (bool)value ? "是" : "否";
                        else
                            strValue = (string)value;
                        break;
                    case DataType.日期时间:
                        strType = "DateTime";
                        strValue = ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss");
                        break;
                    case DataType.多选列表:
                        // Worked: "|a|b|c|" loses its outer bars and becomes "a、b、c".
                        strValue = ((string)value).Trim(new char[] { '|' }).Replace('|', '、');
                        break;
                    case DataType.是否:
                        strValue = (bool)value ? "是" : "否";
                        break;
                    case DataType.查询:
                        // A 查询 field recurses with the field Field.MergeQuerySource returns, which
                        // adds the single cell; returning null means no file names from it reach
                        // the zip.
                        AppendCell(xmldoc, xmlrw, urnSpreadsheet, Field.MergeQuerySource(f), value);
                        return null;
                    case DataType.文件:
                    case DataType.图片:
                        // Each "|" item splits on "#" into a shown name and a stored name. Worked:
                        // "a.doc#1.doc|b.jpg#2.jpg" shows "a.doc（1.doc）、b.jpg（2.jpg）", links to
                        // ..\Files\1.doc and returns both stored names.
                        List<string> items = funcs.SplitStringAsList((string)value, new char[] { '|' }, false);
                        List<KeyValuePair<bool, string>> link_names = new List<KeyValuePair<bool, string>>(items.Count);
                        foreach (string s in items)
                        {
                            List<string> fileInfo = funcs.SplitStringAsList(s, new char[] { '#' }, true);
                            // Items with fewer than two "#" parts add neither text nor a file
                            // name.
                            if (fileInfo.Count < 2)
                                continue;

                            if (!string.IsNullOrEmpty(strValue))
                                strValue += "、";
                            strValue += fileInfo[0] + "（" + fileInfo[1] + "）";
                            // Only the first valid item becomes the hyperlink target; later items
                            // appear only in the text.
                            if (string.IsNullOrEmpty(link_href))
                                link_href = "..\\Files\\" + fileInfo[1];
                            link_names.Add(new KeyValuePair<bool, string>(f.DataType == DataType.图片, fileInfo[1]));
                        }
                        // With no valid item, link_href stays null and the case falls through to
                        // an empty String cell and a null result.
                        if (!string.IsNullOrEmpty(link_href))
                        {
                            AppendLinkCell(xmldoc, xmlrw, urnSpreadsheet, strType, strValue, link_href, strValue);
                            return link_names;
                        }
                        break;
                    case DataType.变量:
                        // 变量 values are typed by their runtime value: a DateTime becomes a
                        // DateTime cell, and anything else is cast to string.
                        if (value is DateTime)
                        {
                            strType = "DateTime";
                            strValue = ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                        else
                            strValue = (string)value;
                        break;
                    case DataType.属性:
                        // For 属性 fields, Argument names the base attribute being shown.
                        switch ((BaseAttribute)f.Argument)
                        {
                            // 息录时间 becomes a DateTime cell, 保密级别 and 对象ID Number cells, and any
                            // other attribute value is cast to string.
                            case BaseAttribute.息录时间:
                                strType = "DateTime";
                                strValue = ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss");
                                break;
                            case BaseAttribute.保密级别:
                            case BaseAttribute.对象ID:
                                strType = "Number";
                                strValue = value.ToString();
                                break;
                            default:
                                strValue = (string)value;
                                break;
                        }
                        break;
                    default:
                        throw new Exception("意外的DataType枚举值！");
                }
            }

            AppendCell(xmldoc, xmlrw, urnSpreadsheet, strType, strValue);
            return null;
        }

        /// <summary>
        /// Makes the cell clickable two ways, a HYPERLINK formula and the HRef attribute, while the
        /// Data child holds the same text trimmed as in AppendCell. Worked: target ..\Files\1.doc
        /// with text x gives =HYPERLINK("..\Files\1.doc","x").
        /// </summary>
        private static void AppendLinkCell(XmlDocument xmldoc, XmlElement xmlrw, string urnSheet, string strType, string value, string linkHref, string linkText)
        {
            XmlElement xmlCell = xmldoc.CreateElement("Cell"), xmlData = xmldoc.CreateElement("Data");
            xmlCell.SetAttribute("Formula", urnSheet, @"=HYPERLINK(""" + linkHref + @""","""+ linkText + @""")");
            xmlCell.SetAttribute("HRef", urnSheet, linkHref);
            xmlCell.SetAttribute("StyleID", urnSheet, "HyperLink");
            xmlData.SetAttribute("Type", urnSheet, strType);
            string sValue = string.IsNullOrEmpty(value) ? "" : value.Trim();
            xmlData.AppendChild(xmldoc.CreateTextNode(sValue));
            xmlCell.AppendChild(xmlData);

            xmlrw.AppendChild(xmlCell);
        }

        /// <summary>
        /// This sets the minimum widths before the "/ 1.33 + 4" conversion: Boolean 16, Day 60,
        /// Second 116, any other date type 104, long 文本 135, 特殊文本, 文件 or 图片 120, and
        /// everything else 66.
        /// </summary>
        private static int getMinWidth(ims.Model.Field f)
        {
            // The checks run in order, so a Boolean or DateTime storage type sets the width before
            // any DataType test is reached.
            System.Data.DbType dbType = ims.DAL.Field.getDbtype(f);
            if (dbType == System.Data.DbType.Boolean)
                return 16;
            if (dbType == System.Data.DbType.DateTime)
            {
                if (f.DateTimeType == DateTimeType.Day)
                    return 60;
                if (f.DateTimeType == DateTimeType.Second)
                    return 116;
                return 104;
            }
            // This is the same 文本 condition that gives a column the Left style, so the wide text
            // columns are also the left-aligned ones.
            if (f.DataType == DataType.文本 && (f.EnEditor || f.ContentLen > 12))
                return 135;
            else if (f.DataType == DataType.特殊文本 || f.DataType == DataType.文件 || f.DataType == DataType.图片)
                return 120;
            return 66;
        }
    }
}
