using System;using System.Collections.Generic;using System.Text;namespace Serialization.BER{public interface IBERSerializable{void ReadBer(BERReader reader);void WriteBer(BERWriter writer);}}
