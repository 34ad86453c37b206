/*
 * Tests a Windows Forms tool that turns ASC grid files into XYZ point files by driving its private
 * button handlers through reflection. Each test gets a fresh temporary working directory and
 * invariant culture from the constructor, and Dispose restores both. Pulsar answers any form the
 * handler opens through a timer, and records each form's title. The tests then read the XYZ folder
 * under the working directory, where each output file is named after its input in upper case with
 * an .xyz extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CambioFormato.Tests
{
    // Todas las pruebas cambian el directorio de trabajo del proceso: van en una sola clase,
    // que xunit ejecuta en serie.
    public class CambioFormatoGRDTests : IDisposable
    {
        /// <summary>
        /// A three by two grid with its north row first; the third cell of that row is -9999, the
        /// NODATA value.
        /// </summary>
        private const string Malla =
            "ncols 3\nnrows 2\nxllcorner 1000\nyllcorner 2000\ncellsize 25\nNODATA_value -9999\n" +
            "10 11 -9999\n20 21 22\n";
        /// <summary>
        /// The expected XYZ rows for Malla. The south row comes first at y 2000, with x stepping by
        /// the 25 cell size from 1000. Then come the north row at y 2025, where 10 sits at x 1000
        /// and 11 at x 1025, and the NODATA cell is left out.
        /// </summary>
        private static readonly string[] Xyz =
            { "1000 2000 20", "1025 2000 21", "1050 2000 22", "1000 2025 10", "1025 2025 11" };

        private readonly string strDirPrevio = Environment.CurrentDirectory;
        private readonly CultureInfo culturaPrevia = Thread.CurrentThread.CurrentCulture;
        /// <summary>
        /// xunit builds a new instance for every test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string strDir = Path.Combine(Path.GetTempPath(), "cambioformato-" + Guid.NewGuid().ToString("N"));

        public CambioFormatoGRDTests()
        {
            Directory.CreateDirectory(strDir);
            Environment.CurrentDirectory = strDir;
            // Invariant culture makes the default decimal separator a point; the comma test
            // overrides it with es-ES.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            // The working directory is moved back before the delete, so the folder being removed
            // is no longer the process's current directory.
            Thread.CurrentThread.CurrentCulture = culturaPrevia;
            Environment.CurrentDirectory = strDirPrevio;
            Directory.Delete(strDir, true);
        }

        private string Archivo(string strNombre, string strTexto)
        {
            string strPath = Path.Combine(strDir, strNombre);
            File.WriteAllText(strPath, strTexto);
            return strPath;
        }

        private static string Esperado(params string[] aLineas)
        {
            // Each expected line ends with Environment.NewLine, and the whole file ends with a
            // single \x1A character and no newline after it.
            return string.Concat(aLineas.Select(l => l + Environment.NewLine)) + "\x1A";
        }

        private static List<string> Archivos(CambioFormatoGRD form)
        {
            // The tests fill the private astrFiles list directly, so no file dialog is needed.
            return (List<string>)typeof(CambioFormatoGRD).GetField("astrFiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Pulsa el botón por su manejador y contesta con 'responder' cada ventana que se abra mientras tanto
        // (mensajes y diálogos); devuelve los títulos de esas ventanas.
        private static List<string> Pulsar(CambioFormatoGRD form, string strBoton, Action<Form> responder)
        {
            // The handler is invoked with a null sender, so it must not depend on the sender
            // argument.
            MethodInfo handler = typeof(CambioFormatoGRD).GetMethod(strBoton + "_Click", BindingFlags.NonPublic | BindingFlags.Instance);
            List<string> titulos = new List<string>();
            HashSet<Form> vistas = new HashSet<Form>();
            int iEsperas = 0;
            // A Forms timer only ticks while a message loop runs on this thread. It therefore only
            // sees forms opened modally inside the handler; if none open, it never ticks and the
            // list comes back empty.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is CambioFormatoGRD)).ToList())
                {
                    // HashSet.Add returns false for a form already answered on an earlier tick
                    // that is still open.
                    if (vistas.Add(f))
                    {
                        titulos.Add(f.Text);
                        responder(f);
                    }
                    else if (++iEsperas > 100)
                    {
                        f.DialogResult = DialogResult.Cancel;   // no se cerró con la respuesta: que la prueba no se cuelgue
                    }
                }
            };
            timer.Start();
            try
            {
                handler.Invoke(form, new object[] { null, EventArgs.Empty });
            }
            finally
            {
                // Disposing the timer in finally means a throwing handler does not leave it
                // ticking into later tests.
                timer.Dispose();
            }
            return titulos;
        }

        [Fact]
        public void Inicio_AbreLaVentanaYCreaXYZEnElDirectorioDeTrabajo()
        {
            string strTitulo = null;
            bool bXyz = false;
            // Main is static and non-public, so it is found by reflection. It returns only once
            // the visible form closes.
            MethodInfo main = typeof(CambioFormatoGRD).Assembly.GetType("CambioFormato.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(v => v.Visible);
                if (f == null) return;
                strTitulo = f.Text;
                // The folder is checked while the window is still open, which shows it is created
                // at startup and not on exit.
                bXyz = Directory.Exists(Path.Combine(strDir, "XYZ"));
                f.Close();
            };
            timer.Start();
            main.Invoke(null, null);
            timer.Dispose();

            Assert.Equal("Servicio Ejemplo de Mapas", strTitulo);
            Assert.True(bXyz);
            // After startup the working directory holds only the XYZ folder and no other file or
            // folder.
            Assert.Equal(new[] { "XYZ" }, Directory.GetFileSystemEntries(strDir).Select(Path.GetFileName));
        }

        [Fact]
        public void SeleccionarArchivos_LlenaLaListaConLosElegidosEnElDialogo()
        {
            string strA = Archivo("a.asc", Malla);
            string strB = Archivo("b.asc", Malla);
            CambioFormatoGRD form = new CambioFormatoGRD();

            List<string> titulos = Pulsar(form, "button_Archivos", f =>
            {
                ComboBox nombre = f.Controls.OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                Button abrir = f.Controls.OfType<Button>().Single(b => b.Text == "Open");
                // Putting the folder path in the name box and clicking Open moves the dialog into
                // that folder. The second click, with two quoted names, selects both files, which
                // end up in the list as full paths in the same order.
                nombre.Text = strDir;
                abrir.PerformClick();
                nombre.Text = "\"a.asc\" \"b.asc\"";
                abrir.PerformClick();
            });

            Assert.Equal(new[] { "Seleccionar archivos ASC" }, titulos);
            Assert.Equal(new[] { strA, strB }, Archivos(form));
        }

        [Fact]
        public void Aplicar_EscribeXYZDesdeLaFilaSurSinNodata()
        {
            CambioFormatoGRD form = new CambioFormatoGRD();
            Archivos(form).Add(Archivo("dem1.asc", Malla));
            // Paso de malla menor que la unidad y la fila norte partida en dos líneas
            Archivos(form).Add(Archivo("dem3.asc",
                "ncols 15\nnrows 2\nxllcorner 4500000\nyllcorner 10.5\ncellsize 0.1\nNODATA_value -9999\n" +
                "1 2 3 4 5 6 7\n8 9 10 11 12 13 14 15\n" + string.Join(" ", Enumerable.Range(16, 15)) + "\n"));

            // An empty title list means the conversion opened no window at all.
            Assert.Empty(Pulsar(form, "button_Aplicar", f => f.DialogResult = DialogResult.OK));
            Assert.Equal(Esperado(Xyz), File.ReadAllText(Path.Combine(strDir, "XYZ", "DEM1.xyz")));
            string[] aXyz3 = File.ReadAllLines(Path.Combine(strDir, "XYZ", "DEM3.xyz"));
            // In DEM3 the north row is split over two text lines, yet it still reads as one row of
            // 15. Index 22 is column 7 of that row, x 4500000 + 7 × 0.1 = 4500000.7, and it holds
            // 8, the first value on the second line. Index 30 is the trailing \x1A.
            Assert.Equal(new[] { "4500000 10.5 16", "4500001.4 10.5 30", "4500000 10.6 1", "4500000.7 10.6 8", "4500001.4 10.6 15", "\x1A" },
                new[] { 0, 14, 15, 22, 29, 30 }.Select(n => aXyz3[n]));
        }

        [Fact]
        public void Salir_CierraLaVentana()
        {
            CambioFormatoGRD form = new CambioFormatoGRD();
            bool bCerrada = false;
            form.FormClosed += (s, e) => bCerrada = true;
            form.Show();

            // The answer is given in case the handler opens a confirmation; closing is checked by
            // the FormClosed flag.
            Pulsar(form, "button_Cancelar", f => f.DialogResult = DialogResult.OK);

            Assert.True(bCerrada);
        }

        [Fact]
        public void Aplicar_ConComaDecimalLeeCRLFYPuntosYDejaFueraCotasFueraDeRango()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("es-ES");
            CambioFormatoGRD form = new CambioFormatoGRD();
            Archivos(form).Add(Archivo("dem2.asc",
                "ncols 2\r\nnrows 2\r\nxllcorner 500.0\r\nyllcorner 700.0\r\ncellsize 10.0\r\nNODATA_value -9999\r\n" +
                "1.5  -1000\r\n3.25 4000.5\r\n"));

            Assert.Empty(Pulsar(form, "button_Aplicar", f => f.DialogResult = DialogResult.OK));
            // The input uses points and CRLF even under es-ES, while the output heights use the
            // comma. The values -1000 and 4000.5 are dropped even though neither equals -9999.
            Assert.Equal(Esperado("500 700 3,25", "500 710 1,5"), File.ReadAllText(Path.Combine(strDir, "XYZ", "DEM2.xyz")));
        }

        [Fact]
        public void Aplicar_AvisaDeLosArchivosQueNoLeeYSigueConLosDemas()
        {
            CambioFormatoGRD form = new CambioFormatoGRD();
            Archivos(form).AddRange(new[] {
                Directory.CreateDirectory(Path.Combine(strDir, "denegado.asc")).FullName,   // abrirlo da acceso denegado
                Path.Combine(strDir, "falta.asc"),
                Archivo("cabecera.asc", Malla.Replace("ncols 3", "ncols tres")),
                Archivo("cotas.asc", Malla.Replace("20 21", "20 x")),
                Archivo("dem1.asc", Malla) });

            List<string> titulos = Pulsar(form, "button_Aplicar", f => f.DialogResult = DialogResult.OK);

            // Every window is answered OK, and the eight titles must come in exactly this order
            // across the four bad inputs.
            Assert.Equal(new[] { "", "", "", "", "ERROR LEYENDO CABECERA DEL FICHERO", "", "ERROR LEYENDO COTAS DE LA MALLA2", "" }, titulos);
            // Only the good file produces output; the files that fail leave no partial XYZ behind.
            Assert.Equal(new[] { "DEM1.xyz" }, Directory.GetFiles(Path.Combine(strDir, "XYZ")).Select(Path.GetFileName));
            Assert.Equal(Esperado(Xyz), File.ReadAllText(Path.Combine(strDir, "XYZ", "DEM1.xyz")));
        }

        [Fact]
        public void Aplicar_SoloReemplazaUnXYZExistenteSiSeContestaQueSi()
        {
            CambioFormatoGRD form = new CambioFormatoGRD();
            Archivos(form).Add(Archivo("dem1.asc", Malla));
            // Writing here works only because the XYZ folder already exists once the form is
            // built.
            string strSalida = Path.Combine(strDir, "XYZ", "DEM1.xyz");
            File.WriteAllText(strSalida, "anterior");

            Assert.Equal(new[] { "EXPORTAR MALLAS A FORMATO ASCII XYZ" }, Pulsar(form, "button_Aplicar", f => f.DialogResult = DialogResult.No));
            Assert.Equal("anterior", File.ReadAllText(strSalida));

            // The same form, with its list unchanged, is run again; answering Yes to the same
            // prompt overwrites the file.
            Assert.Equal(new[] { "EXPORTAR MALLAS A FORMATO ASCII XYZ" }, Pulsar(form, "button_Aplicar", f => f.DialogResult = DialogResult.Yes));
            Assert.Equal(Esperado(Xyz), File.ReadAllText(strSalida));
        }
    }
}
