/*
 * Carries the signed files' bytes, in the order of the process's documents.
 */
using System;
using System.Collections.Generic;

namespace WelnoRia
{
    public class SignDoneArgs : EventArgs
    {
        /// <summary>
        /// Fichero firmados
        /// </summary>
        public List<byte[]> FicherosFirmados { get; set; }
    }
}
