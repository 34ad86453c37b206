/*
 * Converts ESRI ASCII GRID elevation files chosen by the user into ASCII XYZ point lists, written
 * to an XYZ subfolder of the working directory. The file button fills astrFiles through an open
 * dialog. The apply button runs CambiarFormato, which for each file loads its bytes, parses the
 * six-line header into the shared grid fields, decodes the cell values into a row-reversed integer
 * array and hands it to Escribir_Malla. The header fields are instance state that is overwritten
 * for every file, so a file's header must be parsed before its grid is read or written. A file
 * that fails to read, parse or open is skipped and the batch moves on to the next one.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Collections.Generic;

namespace CambioFormato
{
    public partial class CambioFormatoGRD : System.Windows.Forms.Form
    {
        /// <summary>
        /// Working directory captured at construction; it is static, so it is shared by every
        /// instance of the form.
        /// </summary>
        public static string strPathName;
        /// <summary>
        /// Output folder for the .xyz files, the XYZ subfolder of strPathName, which the
        /// constructor creates when it is absent.
        /// </summary>
        public static string strPathOutXyz;

        /// <summary>
        /// Header values of the file being processed: cell size, lower-left origin and the derived
        /// far corner. LeerCabeceraESRI sets them, and LeerCotasESRI and Escribir_Malla read them,
        /// so they only describe the current file.
        /// </summary>
        private double dPasoMalla;
        private double dXmin;
        private double dYmin;
        private double dXmax;
        private double dYmax;
        /// <summary>
        /// NODATA value from the header; cells equal to it are stored as -999 before scaling.
        /// </summary>
        private float fValorNulo;

        /// <summary>
        /// Current culture's number format. Its decimal separator decides whether '.' or ',' is
        /// rewritten before each floating-point parse.
        /// </summary>
        private NumberFormatInfo nfi = NumberFormatInfo.CurrentInfo;
        /// <summary>
        /// Only used in the open dialog's title.
        /// </summary>
        private string strFormato = "ASC";
        private string strType = "ASCII GRID (*.asc)|*.asc";
        /// <summary>
        /// Paths picked in the last dialog. The list is emptied at the start of each selection, so
        /// cancelling the dialog leaves nothing to convert.
        /// </summary>
        private List<string> astrFiles = new List<string>();

        public CambioFormatoGRD()
        {
            InitializeComponent();

            // The working directory is read once here, so later changes to it do not move the
            // output folder.
            strPathName = Directory.GetCurrentDirectory();

            strPathOutXyz = strPathName + Path.DirectorySeparatorChar + "XYZ";
            if (!Directory.Exists(strPathOutXyz))
            {
                Directory.CreateDirectory(strPathOutXyz);
            }
        }
        private void button_Archivos_Click(object sender, EventArgs e)
        {
            if (!SelecionarArchivos())
            {
                if (astrFiles.Count > 0) astrFiles.Clear();
            }
        }
        /// <summary>
        /// Shows a multi-select open dialog and replaces astrFiles with the chosen paths. It
        /// returns true only if at least one path was taken.
        /// </summary>
        private bool SelecionarArchivos()
        {
            if (astrFiles.Count > 0) astrFiles.Clear();

            StringBuilder strBuf = new StringBuilder();

            strType = "ASCII GRID (*.asc)|*.asc";
            strBuf.Append(strType);
            // Adds two looser filters, one for any extension starting with 'as' and one for all
            // files; FilterIndex 1 preselects the .asc filter.
            strBuf.Append("|asc (*.as*)|*.as*|Todos los archivos (*.*)|*.*");
            OpenFileDialog openFD = new OpenFileDialog();
            openFD.Title = "Seleccionar archivos " + strFormato;
            openFD.Filter = strBuf.ToString();
            openFD.FilterIndex = 1;
            openFD.Multiselect = true;

            try
            {
                if (openFD.ShowDialog() == DialogResult.OK)
                {
                    for (int i = 0; i < openFD.FileNames.Length; i++)
                    {
                        astrFiles.Add(openFD.FileNames[i]);
                    }
                }
            }
            catch (Exception er)
            {
                // Any exception from the dialog is reported with a hint to pick fewer files.
                // astrFiles keeps whatever paths were added before the failure.
                strBuf.Remove(0, strBuf.Length);
                strBuf.Append(er.Message).Append("\nSeleccione un número menor de archivos. ");
                MessageBox.Show(strBuf.ToString(), "SELECCIONAR ARCHIVOS ASCII GRID", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // Runs after the try/catch, so the dialog is disposed on both paths.
            openFD.Dispose();

            if (astrFiles.Count > 0) return true;
            return false;
        }

        private void button_Aplicar_Click(object sender, EventArgs e)
        {
            // Shows the wait cursor. With no files selected, the arrow cursor is restored and
            // nothing is processed.
            if (Cursor.Current != Cursors.WaitCursor)
            {
                Cursor.Current = Cursors.WaitCursor;
            }
            if (astrFiles.Count <= 0)
            {
                Cursor.Current = Cursors.Arrow;
                return;
            }

            if (CambiarFormato() == false)
            {
                MessageBox.Show("Se han producido errores durante el proceso.", "CAMBIO DE FORMATO", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Processes astrFiles in order: read bytes, parse the header, decode the grid, write the
        /// XYZ file. Each failing stage shows a message and continues with the next file.
        /// </summary>
        private bool CambiarFormato()
        {
            StringBuilder buf = new StringBuilder();
            string strFile, strFile2;
            int[] aCotas = null;

            byte[] aBytes = null;
            int iSalto = 0;

            foreach (string file in astrFiles)
            {
                buf.Remove(0, buf.Length);
                buf.Append(file);

                // Keeps the text after the last directory separator and upper-cases it. For
                // example, datos\mde01.asc gives MDE01.ASC, which becomes the output name.
                strFile = buf.ToString().Substring(buf.ToString().LastIndexOf(Path.DirectorySeparatorChar) + 1).Trim();
                strFile2 = strFile.ToUpper();

                aBytes = null;

                // Fichero_a_Memoria signals failure with a one-byte array, so a genuine one-byte
                // file is also reported as unreadable and skipped.
                aBytes = Fichero_a_Memoria(file);

                //Si no está bien seguimos
                if (aBytes.Length == 1)
                {
                    MessageBox.Show("No se ha podido leer el archivo " + file);
                    continue;
                }

                dPasoMalla = 0;
                dXmin = dYmin = dXmax = dYmax = 0;
                fValorNulo = -999F;

                // Leemos Cabecera
                iSalto = 0;
                // Returns the byte offset where the cell values start, or -1 when the header could
                // not be parsed.
                iSalto = LeerCabeceraESRI(aBytes);
                if (iSalto == -1)
                {
                    MessageBox.Show("No se ha podido leer el archivo " + file);
                    continue;
                }

                // Leemos Cotas
                aCotas = LeerCotasESRI(aBytes, iSalto);
                if (aCotas == null)
                {
                    MessageBox.Show("No se ha podido leer el archivo " + file);
                    continue;
                }
                // Output goes to strPathOutXyz under the upper-cased input name.
                Escribir_Malla(strFile2, aCotas);
            }

            return true;
        }
        /// <summary>
        /// Loads the whole file into memory. Any failure yields a one-byte array instead of null or
        /// an exception.
        /// </summary>
        private byte[] Fichero_a_Memoria(string filename)
        {
            bool error = false;
            FileStream fs = null;

            try
            {
                //FileMode.Open .- Especifica que el sistema operativo debe abrir un archivo existente.
                //Si el archivo no existe, se produce una FileNotFoundException.
                fs = new FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                if (!fs.CanRead)
                {
                    MessageBox.Show("El fichero seleccionado no se ha podido leer :" + filename);
                    fs.Close();
                    error = true;
                }
                if (!error)
                {
                    int iFileSize;
                    byte[] aBytes;
                    BinaryReader br;
                    // Convert.ToInt32 throws OverflowException for files larger than int.MaxValue
                    // bytes, and the catch below handles it.
                    iFileSize = Convert.ToInt32(fs.Length);
                    br = new BinaryReader(fs);
                    br.BaseStream.Seek(0, SeekOrigin.Begin);
                    aBytes = br.ReadBytes(iFileSize);
                    fs.Close();
                    // A short read counts as failure.
                    if (aBytes.Length != iFileSize)
                    {
                        MessageBox.Show("No se ha leído corréctamente el fichero." + filename);
                        error = true;
                    }
                    else
                    {
                        return (aBytes);
                    }
                }
            }
            catch (Exception er)
            {
                MessageBox.Show(er.Message);
                error = true;
            }

            // Failure sentinel; CambiarFormato checks it by its length.
            byte[] aBad = new byte[1];
            return aBad;
        }
        /// <summary>
        /// Parses six header lines in fixed order: column count, row count, lower-left X,
        /// lower-left Y, cell size and NODATA value. The keyword before the first space is never
        /// checked, so only the line order matters. Each value is the text from the first space
        /// onward, which the parsers accept because leading blanks are allowed. Returns the offset
        /// just past the sixth line, or -1 after showing the exception message.
        /// </summary>
        private int LeerCabeceraESRI(byte[] aBytes)
        {
            StringBuilder buf = new StringBuilder();

            int i, iNCol, iNRow;

            string strLine;
            int iSpace = 0;

            i = 0;
            iNCol = iNRow = 0;

            try
            {
                // Ncols
                while (i < aBytes.Length)
                {
                    // A CR is stepped over and the next byte is checked for LF, so both CRLF and
                    // LF endings end the line.
                    if (aBytes[i] == 0x0D) i++;				//RETURN
                    if (aBytes[i] == 0x0A)
                    {
                        i++;
                        break;								//NEW LINE
                    }
                    buf.Append((char)aBytes[i++]);
                }
                strLine = buf.ToString().Trim();
                iSpace = strLine.IndexOf(" ");
                // A line with no space gives IndexOf -1, and Substring(-1) throws; the catch turns
                // that into a -1 return.
                iNCol = int.Parse(strLine.Substring(iSpace));

                buf.Remove(0, buf.Length);

                // Nrows
                while (i < aBytes.Length)
                {
                    if (aBytes[i] == 0x0D) i++;				//RETURN
                    if (aBytes[i] == 0x0A)
                    {
                        i++;
                        break;								//NEW LINE
                    }
                    buf.Append((char)aBytes[i++]);
                }
                strLine = buf.ToString().Trim();
                iSpace = strLine.IndexOf(" ");
                iNRow = int.Parse(strLine.Substring(iSpace));

                buf.Remove(0, buf.Length);
                // Xllcorner
                while (i < aBytes.Length)
                {
                    if (aBytes[i] == 0x0D) i++;				//RETURN
                    if (aBytes[i] == 0x0A)
                    {
                        i++;
                        break;								//NEW LINE
                    }
                    buf.Append((char)aBytes[i++]);
                }
                // Rewrites the decimal separator to the culture's one so that '123.5' and '123,5'
                // both parse. ncols and nrows are integers and skip this step.
                if (nfi.NumberDecimalSeparator == ",")
                {
                    if (buf.ToString().Contains(".")) buf.Replace(".", ",", 0, buf.Length);
                }
                else if (buf.ToString().Contains(","))
                {
                    buf.Replace(",", ".", 0, buf.Length);
                }
                strLine = buf.ToString().Trim();
                iSpace = strLine.IndexOf(" ");
                dXmin = double.Parse(strLine.Substring(iSpace));

                buf.Remove(0, buf.Length);
                // Yllcorner
                while (i < aBytes.Length)
                {
                    if (aBytes[i] == 0x0D) i++;				//RETURN
                    if (aBytes[i] == 0x0A)
                    {
                        i++;
                        break;								//NEW LINE
                    }
                    buf.Append((char)aBytes[i++]);
                }
                if (nfi.NumberDecimalSeparator == ",")
                {
                    if (buf.ToString().Contains(".")) buf.Replace(".", ",", 0, buf.Length);
                }
                else if (buf.ToString().Contains(","))
                {
                    buf.Replace(",", ".", 0, buf.Length);
                }
                strLine = buf.ToString().Trim();
                iSpace = strLine.IndexOf(" ");
                dYmin = double.Parse(strLine.Substring(iSpace));

                buf.Remove(0, buf.Length);
                // CellSize
                while (i < aBytes.Length)
                {
                    if (aBytes[i] == 0x0D) i++;				//RETURN
                    if (aBytes[i] == 0x0A)
                    {
                        i++;
                        break;								//NEW LINE
                    }
                    buf.Append((char)aBytes[i++]);
                }
                if (nfi.NumberDecimalSeparator == ",")
                {
                    if (buf.ToString().Contains(".")) buf.Replace(".", ",", 0, buf.Length);
                }
                else if (buf.ToString().Contains(","))
                {
                    buf.Replace(",", ".", 0, buf.Length);
                }
                strLine = buf.ToString().Trim();
                iSpace = strLine.IndexOf(" ");
                dPasoMalla = double.Parse(strLine.Substring(iSpace));

                buf.Remove(0, buf.Length);
                // Sixth header line: the NODATA value.
                while (i < aBytes.Length)
                {
                    if (aBytes[i] == 0x0D) i++;				//RETURN
                    if (aBytes[i] == 0x0A)
                    {
                        i++;
                        break;								//NEW LINE
                    }
                    buf.Append((char)aBytes[i++]);
                }
                if (nfi.NumberDecimalSeparator == ",")
                {
                    if (buf.ToString().Contains(".")) buf.Replace(".", ",", 0, buf.Length);
                }
                else if (buf.ToString().Contains(","))
                {
                    buf.Replace(",", ".", 0, buf.Length);
                }
                strLine = buf.ToString().Trim();
                iSpace = strLine.IndexOf(" ");
                fValorNulo = float.Parse(strLine.Substring(iSpace));

                buf.Remove(0, buf.Length);

                // X and Y of the last column and row. For example, ncols 4, cellsize 5 and
                // xllcorner 100 give dXmax 115.
                dXmax = dXmin + ((iNCol - 1) * dPasoMalla);
                dYmax = dYmin + ((iNRow - 1) * dPasoMalla);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "ERROR LEYENDO CABECERA DEL FICHERO", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }

            // With no line break after the header, i reaches the end of the data. Returning
            // aBytes.Length makes LeerCotasESRI read nothing and return an all-zero grid.
            if (i >= aBytes.Length)
            {
                MessageBox.Show("Atención: en el fichero no hay saltos de línea.");
                return aBytes.Length;
            }
            return i;
        }
        /// <summary>
        /// Decodes the cell values after the header into an int array of nrows × ncols. Each
        /// elevation is stored times 1000 and rounded, and the rows are reversed so that the last
        /// text row lands at index 0.
        /// </summary>
        private int[] LeerCotasESRI(byte[] aBytes, int iSalto)
        {
            int iIL, iXL;
            // Recovers nrows and ncols from the extent, (nrows - 1) * cellsize / cellsize + 1,
            // rounded to absorb floating error.
            iIL = Redondear(Math.Abs(dYmax - dYmin) / dPasoMalla) + 1;
            iXL = Redondear(Math.Abs(dXmax - dXmin) / dPasoMalla) + 1;
            int iTotalRegistros = iIL * iXL;
            int[] aCotas = new int[iTotalRegistros];

            int iReg;
            bool error = false;

            iReg = iSalto;

            StringBuilder strBuf = new StringBuilder();

            char cEsp = ' ';
            char cPre = '0';

            // Hago un split para separar cada valor y pasarlo a int
            // si el valor es el valor nulo le asigno -999
            // si no directamente lo asigno multiplicado por 1000
            string[] buf;
            int ix = 0, iy = 0;
            int jx;
            int iNro = 0;

            try
            {
                int iReg2 = 0;
                char charLeido;
                while (iReg < aBytes.Length)
                {
                    charLeido = (char)aBytes[iReg];
                    // Primero pongo toda la línea en un StringBuilder
                    strBuf.Remove(0, strBuf.Length);
                    // Copies one text line, dropping any space that directly follows another space
                    // so that Split below yields no empty tokens between values. cPre carries over
                    // from one line to the next.
                    while (charLeido != '\r' && charLeido != '\n')
                    {
                        if (cPre == charLeido && cPre == cEsp)
                        {
                            iReg++;
                        }
                        else
                        {
                            strBuf.Append(charLeido);
                            cPre = charLeido;
                            iReg++;
                        }
                        // Stops at the end of the data even when there is no final line break.
                        if (iReg >= aBytes.Length) break;
                        charLeido = (char)aBytes[iReg];
                    }
                    iNro++;
                    if (nfi.NumberDecimalSeparator == ",")
                    {
                        // Si el separador decimal es ',' nos cargamos los '.' si los hay
                        if (strBuf.ToString().Contains(".")) strBuf.Replace(".", ",", 0, strBuf.Length);
                    }
                    else if (strBuf.ToString().Contains(","))
                    {
                        // Si el separador decimal es '.' nos cargamos las ',' si las hay
                        strBuf.Replace(",", ".", 0, strBuf.Length);
                    }
                    // Separamos la línea leida por los ' ' y yo trabajo con los valores
                    string buff = strBuf.ToString().Trim();
                    char[] charArray = new char[] { ' ' };
                    // An empty line, such as a second line break at the end of the file, gives one
                    // empty token. float.Parse then throws and the whole grid is rejected.
                    buf = buff.Split(charArray);
                    float fV = 0F;
                    int iV = 0;
                    jx = iReg2;
                    foreach (string sx in buf)
                    {
                        fV = float.Parse(sx);
                        // NODATA cells and any value at or below -999 are all stored as -999
                        // before scaling.
                        if (fV - fValorNulo == 0F)
                        {
                            fV = -999F;
                        }
                        else if (fV <= -999F)
                        {
                            fV = -999F;
                        }
                        // Fixed point with three decimals: 123.4567 gives 123456.7, rounded to
                        // 123457, and -999 gives -999000.
                        iV = Redondear(fV * 1000);
                        // Flips the rows. With 3 rows and 4 columns, text row 0 fills indices 8-11
                        // and text row 2 fills indices 0-3. More values than cells push the index
                        // out of range, which the catch reports.
                        aCotas[jx + ((iIL - 1 - iy) * iXL)] = iV;
                        jx++;
                        ix++;
                        // ix counts values within the current grid row. When it reaches ncols, the
                        // next value starts a new row.
                        if (ix == iXL)
                        {
                            ix = 0;
                            iy++;
                            jx = ix;
                        }
                    }
                    iReg2 = jx;                             // la fila puede seguir en la línea siguiente
                    // Consumes the CRLF or LF that ended the line.
                    if (charLeido == '\r')
                    {
                        iReg++;
                        charLeido = (char)aBytes[iReg];
                    }
                    if (charLeido == '\n')
                    {
                        iReg++;
                    }
                    // 0x1A (Ctrl-Z) is also treated as end of data, the same marker that
                    // Escribir_Malla appends.
                    if (iReg >= aBytes.Length || aBytes[iReg] == 0x1A)
                    {
                        break;								// Fin de fichero
                    }
                }
            }
            catch (Exception e)
            {
                // The title carries iNro, the number of data lines read so far, to help locate the
                // failing line.
                MessageBox.Show(e.Message, "ERROR LEYENDO COTAS DE LA MALLA" + iNro.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                error = true;
            }
            if (error) return null;
            return aCotas;
        }
        /// <summary>
        /// Rounds half away from zero: 2.5 gives 3, -2.5 gives -3 and 0.4 gives 0.
        /// </summary>
        private int Redondear(double p)
        {
            if (p > 0)
            {
                return (int)(p + 0.5);
            }
            else
            {
                return (int)(p - 0.5);
            }
        }
        /// <summary>
        /// Same rounding for float input; adding 0.5 promotes the arithmetic to double.
        /// </summary>
        private int Redondear(float p)
        {
            if (p > 0)
            {
                return (int)(p + 0.5);
            }
            else
            {
                return (int)(p - 0.5);
            }
        }
        /// <summary>
        /// Writes one "X Y Z" line per valid cell, walking the array from index 0. Because the rows
        /// were reversed when read, rows go from dYmin upward and columns from dXmin rightward.
        /// </summary>
        private void Escribir_Malla(string strFile, int[] aCotas)
        {
            StringBuilder strLin = new StringBuilder();
            StreamWriter sw = null;

            strLin.Remove(0, strLin.Length);
            strLin.Append(strPathOutXyz).Append(Path.DirectorySeparatorChar).Append(strFile);
            // ChangeExtension replaces only the part after the last dot, so MDE01.ASC becomes
            // MDE01.xyz.
            string fileOut = Path.ChangeExtension(strLin.ToString(), "xyz");

            try
            {
                sw = Open_File(fileOut);
                // Null means the user kept an existing file or the file could not be opened; this
                // file is then skipped without output.
                if (sw == null) return;
                int iIL, iXL;
                iIL = Redondear(Math.Abs(dYmax - dYmin) / dPasoMalla) + 1;
                iXL = Redondear(Math.Abs(dXmax - dXmin) / dPasoMalla) + 1;
                int iTotalRegistros = iIL * iXL;
                double dX;
                double dY = dYmin;
                int i, j;
                i = j = 0;

                float fCota = 0F;
                // Bounds use the same ×1000 scale. Only elevations strictly between -999 and 4000
                // are written, so NODATA cells produce no line and the output can have fewer
                // points than the grid has cells.
                int iMin = -999 * 1000;
                int iMax = 4000 * 1000;


                while (i < iTotalRegistros)
                {
                    j = 0;
                    dX = dXmin;
                    strLin.Remove(0, strLin.Length);
                    while (j < iXL)
                    {
                        if (aCotas[i] > iMin && aCotas[i] < iMax)
                        {
                            fCota = aCotas[i] / 1000F;
                            // Composite formatting uses the current culture, so decimals are
                            // written with the culture's separator.
                            sw.WriteLine("{0} {1} {2}", dX, dY, fCota);
                        }
                        else
                        {
                            fCota = -999F;
                        }
                        dX = dXmin + (j + 1) * dPasoMalla;  // sin sumar el paso celda a celda, que acumula error
                        j++;
                        i++;
                    }
                    // Integer division gives the number of finished rows. After a first row of 4
                    // columns, i is 4 and dY becomes dYmin + cellsize.
                    dY = dYmin + (i / iXL) * dPasoMalla;
                }
                // Ends the file with a Ctrl-Z (char 26) marker after the last point.
                char c = Convert.ToChar(26);
                sw.Write(c);
                sw.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "ERROR EXPORTANDO MALLA A XYZ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // On failure the writer is still closed, and any lines already written stay in the
                // file.
                if (sw != null) sw.Close();
            }
            sw = null;
        }
        /// <summary>
        /// Creates the output file, asking before replacing an existing one. Yes deletes the file
        /// and calls Open_File again, which then finds no file and creates it. No returns null, and
        /// so does any exception, after its message is shown.
        /// </summary>
        private StreamWriter Open_File(string filename)
        {
            StringBuilder buf = new StringBuilder();
            try
            {
                StreamWriter sw;
                if (!File.Exists(filename))
                {
                    sw = File.CreateText(filename);
                }
                else
                {
                    buf.Append("Ya existe un archivo con el nombre ");
                    buf.Append(filename);
                    buf.Append(".\n¿Eliminar archivo existente?");
                    DialogResult respuesta = MessageBox.Show(buf.ToString(), "EXPORTAR MALLAS A FORMATO ASCII XYZ", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (respuesta == DialogResult.Yes)
                    {
                        File.Delete(filename);
                        sw = Open_File(filename);
                    }
                    else
                    {
                        sw = null;
                    }
                }
                return sw;
            }
            catch (Exception e)
            {
                buf.Append(e.Message).Append("\nError abriendo fichero ");
                buf.Append(filename);
                MessageBox.Show(buf.ToString(), "EXPORTAR MALLAS A FORMATO ASCII XYZ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        private void button_Cancelar_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
