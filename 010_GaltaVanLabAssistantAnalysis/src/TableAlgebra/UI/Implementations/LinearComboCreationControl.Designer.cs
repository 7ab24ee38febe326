using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations;
namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations
{
    partial class LinearComboCreationControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.radioAbsolute = new System.Windows.Forms.RadioButton();
            this.radioRelative = new System.Windows.Forms.RadioButton();
            this.radioGeneric = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // radioAbsolute
            // 
            this.radioAbsolute.AutoSize = true;
            this.radioAbsolute.Location = new System.Drawing.Point(3, 3);
            this.radioAbsolute.Name = "radioAbsolute";
            this.radioAbsolute.Size = new System.Drawing.Size(88, 17);
            this.radioAbsolute.TabIndex = 0;
            this.radioAbsolute.TabStop = true;
            this.radioAbsolute.Text = "Absolute time";
            this.radioAbsolute.UseVisualStyleBackColor = true;
            this.radioAbsolute.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
            // 
            // radioRelative
            // 
            this.radioRelative.AutoSize = true;
            this.radioRelative.Location = new System.Drawing.Point(3, 70);
            this.radioRelative.Name = "radioRelative";
            this.radioRelative.Size = new System.Drawing.Size(86, 17);
            this.radioRelative.TabIndex = 1;
            this.radioRelative.TabStop = true;
            this.radioRelative.Text = "Relative time";
            this.radioRelative.UseVisualStyleBackColor = true;
            this.radioRelative.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
            // 
            // radioGeneric
            // 
            this.radioGeneric.AutoSize = true;
            this.radioGeneric.Location = new System.Drawing.Point(3, 123);
            this.radioGeneric.Name = "radioGeneric";
            this.radioGeneric.Size = new System.Drawing.Size(120, 17);
            this.radioGeneric.TabIndex = 2;
            this.radioGeneric.TabStop = true;
            this.radioGeneric.Text = "Generic coordinates";
            this.radioGeneric.UseVisualStyleBackColor = true;
            this.radioGeneric.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(24, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(344, 41);
            this.label1.TabIndex = 3;
            this.label1.Text = "An output point is a sum of source points at the exact same absolute time. This f" +
                "unction is useful for processing signals from the same experiment or from multip" +
                "le experiments run simultaneously.";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(24, 90);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(344, 28);
            this.label2.TabIndex = 4;
            this.label2.Text = "An output point is a sum of source points at the same relative time. This functio" +
                "n is useful for processing signals from different experiments.";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(24, 143);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(344, 45);
            this.label3.TabIndex = 5;
            this.label3.Text = "An output point is a sum of source points at the same source coordinate. This fun" +
                "ction is useful when the sources are not functions of time.";
            // 
            // LinearComboCreationControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.radioGeneric);
            this.Controls.Add(this.radioRelative);
            this.Controls.Add(this.radioAbsolute);
            this.Name = "LinearComboCreationControl";
            this.Size = new System.Drawing.Size(384, 290);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.Windows.Forms.RadioButton radioAbsolute;
        private System.Windows.Forms.RadioButton radioRelative;
        private System.Windows.Forms.RadioButton radioGeneric;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
    }
}
