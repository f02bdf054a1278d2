/*
 * One pattern token: its slot kind and its literal text or capture name.
 */
using System;

namespace Caltafen
{
  class pttToken
  {
    public typeOfpttTokens Type { get; set; }
    public string Fixed { get; set; }
  }
}
