global using System;
global using System.Linq;
global using System.Threading;
global using System.Threading.Tasks;
global using System.Collections;
global using System.Collections.Generic;
global using System.IO;
global using Microsoft.Win32.SafeHandles;
