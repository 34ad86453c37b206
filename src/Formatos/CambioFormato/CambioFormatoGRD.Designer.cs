namespace CambioFormato
{
    partial class CambioFormatoGRD
    {
        /// <summary>
        /// Variable del diseñador necesaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.button_Archivos = new System.Windows.Forms.Button();
            this.button_Cancelar = new System.Windows.Forms.Button();
            this.button_Aplicar = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(74, 38);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(370, 17);
            this.label1.TabIndex = 0;
            this.label1.Text = "Cambio de formato ASCII GRID de ARC/INFO a ASCII XYZ";
            // 
            // button_Archivos
            // 
            this.button_Archivos.Location = new System.Drawing.Point(173, 135);
            this.button_Archivos.Name = "button_Archivos";
            this.button_Archivos.Size = new System.Drawing.Size(172, 38);
            this.button_Archivos.TabIndex = 1;
            this.button_Archivos.Text = "Seleccionar archivos";
            this.button_Archivos.UseVisualStyleBackColor = true;
            this.button_Archivos.Click += new System.EventHandler(this.button_Archivos_Click);
            // 
            // button_Cancelar
            // 
            this.button_Cancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_Cancelar.Location = new System.Drawing.Point(337, 235);
            this.button_Cancelar.Name = "button_Cancelar";
            this.button_Cancelar.Size = new System.Drawing.Size(116, 34);
            this.button_Cancelar.TabIndex = 2;
            this.button_Cancelar.Text = "Salir";
            this.button_Cancelar.UseVisualStyleBackColor = true;
            this.button_Cancelar.Click += new System.EventHandler(this.button_Cancelar_Click);
            // 
            // button_Aplicar
            // 
            this.button_Aplicar.Location = new System.Drawing.Point(66, 235);
            this.button_Aplicar.Name = "button_Aplicar";
            this.button_Aplicar.Size = new System.Drawing.Size(116, 34);
            this.button_Aplicar.TabIndex = 2;
            this.button_Aplicar.Text = "Aplicar";
            this.button_Aplicar.UseVisualStyleBackColor = true;
            this.button_Aplicar.Click += new System.EventHandler(this.button_Aplicar_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(190, 65);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(138, 17);
            this.label2.TabIndex = 0;
            this.label2.Text = "para mallas del MDE";
            // 
            // CambioFormatoGRD
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(519, 309);
            this.Controls.Add(this.button_Aplicar);
            this.Controls.Add(this.button_Cancelar);
            this.Controls.Add(this.button_Archivos);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.MaximumSize = new System.Drawing.Size(527, 341);
            this.MinimumSize = new System.Drawing.Size(527, 341);
            this.Name = "CambioFormatoGRD";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Servicio Ejemplo de Mapas";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button button_Archivos;
        private System.Windows.Forms.Button button_Cancelar;
        private System.Windows.Forms.Button button_Aplicar;
        private System.Windows.Forms.Label label2;
    }
}
