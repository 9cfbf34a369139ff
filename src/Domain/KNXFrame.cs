using System;

namespace KNX_USB_Soft.Domain
{
    /// <summary>
    /// Class that represent a KNX-USB frame
    /// </summary>
    public class KNXFrame
    {
        /// <summary>
        /// Whole frame as received, checksum byte last; crc_ok is evaluated once in the constructor
        /// and never refreshed.
        /// </summary>
        private byte[] RawData;
        private bool crc_ok;

        /// <summary>
        /// The differents format of a KNX Frame
        /// </summary>
        public enum FrameType
        {
            Standard,
            Extended,
            ACK,
            NACK,
            BUSY,
            NACK_BUSY,
            Erroneous
        }


        /// <summary>
        /// Mask for the APCI byte
        /// </summary>
        private enum APCI_Mask
        {
            /// <summary>
            /// Partial (0x3C0) keeps the top four of the ten APCI bits, so the six data bits are
            /// ignored; Full (0x3FF) keeps all ten.
            /// </summary>
            Partial = 960,
            Full = 1023
        }

        /// <summary>
        /// The Full possible values for the APCI
        /// </summary>
        private enum APCI_FullMask
        {
            /// <summary>
            /// Compared with the APCI masked by Full, e.g. A_Restart 896 = 0x380 must match
            /// exactly.
            /// </summary>
            A_GroupValue_Read                       =  0,
            A_IndividualAddress_Write               =  192,
            A_IndividualAddress_Read                =  256,
            A_IndividualAddress_Response            =  320,
            A_IndividualAddressSerialNumber_Read    =  988,
            A_IndividualAddressSerialNumber_Response = 989,
            A_IndividualAddressSerialNumber_Write   =  990,
            A_UserMemory_Read                       =  704,
            A_UserMemory_Response                   =  705,
            A_UserMemory_Write                      =  706,
            A_UserMemoryBit_Write                   =  708,
            A_UserManufacturerInfo_Read             =  709,
            A_UserManufacturerInfo_Response         =  710,
            A_FunctionPropertyCommand               =  711,
            A_FunctionPropertyState_Read            =  712,
            A_FunctionPropertyState_Response        =  713,
            A_DeviceDescriptor_Read                 =  768,
            A_DeviceDescriptor_Response             =  832,
            A_Restart                               =  896,
            A_Authorize_Request                     =  977,
            A_Authorize_Response                    =  978,
            A_Key_Write                             =  979,
            A_Key_Response                          =  980,
            A_PropertyValue_Read                    =  981,
            A_PropertyValue_Response                =  982,
            A_PropertyValue_Write                   =  983,
            A_PropertyDescription_Read              =  984,
            A_PropertyDescription_Response          =  985
        }

        /// <summary>
        /// The partial posssible matching masks for the APCI
        /// </summary>
        private enum APCI_PartialMask
        {
            /// <summary>
            /// Compared with the APCI masked by Partial, e.g. APCI 0x081 &amp; 0x3C0 = 0x080, which
            /// is A_GroupValue_Write with value 1.
            /// </summary>
            A_GroupValue_Response   = 64,
            A_GroupValue_Write      = 128,
            A_ADC_Read              = 384,
            A_ADC_Response          = 448,
            A_Memory_Read           = 512,
            A_Memory_Response       = 576,
            A_Memory_Write          = 640
        }

        /// <summary>
        /// The full possible values for the TPCI
        /// </summary>
        private enum TPCI_FullMask
        {
            T_Connect = 128,
            T_Disconnect = 129,
            T_ACK = 194,
            T_NACK = 195,
        }

        /// <summary>
        /// The partial posssible matching masks for the TPCI
        /// </summary>
        private enum TPCI_PartialMask
        {
            T_ACK = 194,
            T_NACK = 195,
        }


        /// <summary>
        /// The mask for the TPCI
        /// </summary>
        private enum TPCI_Mask
        {
            /// <summary>
            /// Partial 195 = 0xC3 ignores bits 5 to 2 of the TPCI byte.
            /// </summary>
            Partial = 195,
            Full = 255,
        }


        private enum DestinationType
        {
            GROUP_ADDRESS       = 0,
            INDIVIDUAL_ADDRESS  = 1
        }
        
        /// <summary>
        /// Construct a KNX frame by setting its raw value
        /// </summary>
        /// <param name="raw_data"></param>
        public KNXFrame(byte[] raw_data)
        {
            RawData = raw_data;
            // Reads the last byte, so an empty array throws here. Every decoder returns "" when
            // this check failed, so no field of a frame with a bad checksum is ever shown.
            crc_ok = IsCrcCorrect();
        }

        /// <summary>
        /// Get the flags of the frame as a string, "R" when the repeat bit of the control byte is cleared
        /// </summary>
        /// <returns>Returns the flags as a string</returns>
        public string GetFlags()
        {
            if (crc_ok == false)
                return "";

            if(IsStandardlOrExtended()==false)
                return "";

            string flags = "";

            // The "R" flag is shown when bit 5 (0x20) of the control byte is cleared.
            if((RawData[0] & 0x20) == 0)
                flags += "R";
            return flags;
        }

        /// <summary>
        /// Get the priority of the KNX Frame as a string
        /// </summary>
        /// <returns>The KNX frame priority</returns>
        public string GetPrio()
        {
            if (crc_ok == false)
                return "";

            if (IsStandardlOrExtended() == false)
                return "";

            string prio = "";
            // Priority is bits 3 and 2 of the control byte, e.g. 0xBC >> 2 = 0x2F, & 0x03 = 3,
            // giving "Low".
            byte r = (byte)((RawData[0] >> 2) & 0x03);

            switch(r)
            {
                case 0x00:
                    prio = "System"; break;
                case 0x01:
                    prio = "Normal"; break;
                case 0x02:
                    prio = "Urgent"; break;
                case 0x03:
                    prio = "Low"; break;
            }

            return prio;
        }

        /// <summary>
        /// Get the source address of the KNX Frame as a string
        /// </summary>
        /// <returns>Source KNX Address</returns>
        public string GetSourceAddress()
        {
            if (crc_ok == false)
                return "";

            if (IsStandardlOrExtended() == false)
                return "";

            byte area = GetSourceIndividualAddressArea();
            byte line = GetSourceIndividualAddressLine();
            byte device = GetSourceIndividualAddressDevice();

            // Area and line are the two nibbles of the first address byte, e.g. 0x11 then 0x05
            // gives "1.1.5".
            return String.Format("{0}.{1}.{2}", area, line, device);
        }

        /// <summary>
        /// Get the destination address of the KNX frame as a string
        /// </summary>
        /// <returns>Destination KNX Address</returns>
        public string GetDestinationAddress()
        {
            if (crc_ok == false)
                return "";

            if (IsStandardlOrExtended() == false)
                return "";

            // The group bit is bit 7 of byte 5 for standard frames and bit 7 of byte 1 for
            // extended frames.
            if(GetDestinationType() == DestinationType.GROUP_ADDRESS)
            {
                byte group_area = GetDestinationGroupAddressArea();
                byte group_line = GetDestinationGroupAddressLine();
                byte group_device = GetDestinationGroupAddressDevice();

                // Three-level group address: 5 bits, 3 bits, then a full byte, e.g. 0x0A then 0x01
                // gives "1/2/1".
                return String.Format("{0}/{1}/{2}", group_area, group_line, group_device);
            }
            else
            {
                byte ind_area = GetDestiantionIndividualAddressArea();
                byte ind_line = GetDestinationIndividualAddressLine();
                byte ind_device = GetDestinationIndividualAddressDevice();

                return String.Format("{0}.{1}.{2}",ind_area, ind_line, ind_device);
            }
        }

        /// <summary>
        /// Get the Transport or Applicative layer service as a string
        /// </summary>
        /// <returns>The Transport or Applicative layer service </returns>
        public string GetService()
        {
            if (crc_ok == false)
                return "";

            if (IsStandardlOrExtended() == false)
                return "";

            // A zero length means the frame carries no APCI, so only the TPCI byte is decoded.
            if (GetLength() == 0)
                return GetServiceTPCI();
            else
                return GetServiceAPCI();
            
        }

        /// <summary>
        /// Get the data as a sequence of hexadecimal bytes
        /// </summary>
        /// <returns>The KNX frame data bytes</returns>
        public string GetData()
        {
            if (crc_ok == false)
                return "";

            if (IsStandardlOrExtended() == false)
                return "";

            if (GetLength() == 0)
                return "";

            int data_length = GetLength();
            // Copying starts at index 7 (standard) or 8 (extended), so RawData must hold at least
            // that offset plus the length in bytes, or Array.Copy throws.
            byte[] data = new byte[data_length];

            //Skip to the data part of the KNX frame
            if(GetFrameType() == FrameType.Standard)
            {
                //Standard frame data starts at index 7
                Array.Copy(RawData, 7, data, 0, data_length);
            }
            else
            {
                //Extended frame data starts at index 8
                Array.Copy(RawData, 8, data, 0 , data_length);
            }
           
            byte[] final_data;
            if(ShortDataFormat())
            {
                //Bits 5 to 0 of the first byte are reseved for data
                data[0] = (byte)(data[0] & 0x3F);

                final_data = new byte[data.Length];
                Array.Copy(data, 0, final_data, 0, data.Length);
            }
            else
            {
                //Bits 7 to 0 of the first byte are reseved for the Application Protocol Control Information
                final_data = new byte[data.Length-1];
                Array.Copy(data, 1, final_data, 0, data.Length-1);

            }

            //Convert the byte array holding the data to a hex string
            return Helpers.GetByteArrayHexString(final_data);
        }

        /// <summary>
        /// Get the overall frame content as a sequence of hexadecimal bytes
        /// </summary>
        /// <returns></returns>
        public string GetRawData()
        {
            //Convert the byte array holding the frame content to a hex string
            return Helpers.GetByteArrayHexString(RawData);
        }


        /// <summary>
        /// Get the type of the frame
        /// </summary>
        /// <returns>The frame type</returns>
        public FrameType GetFrameType()
        {
            // Single bytes are classified before the checksum test, because one byte can never
            // equal its own inverse and crc_ok is always false for them.
            if(RawData.Length == 1)
            {
                switch (RawData[0])
                {
                    case 0xCC:
                        return FrameType.ACK;

                    case 0x0C:
                        return FrameType.NACK;

                    case 0xC0:
                        return FrameType.BUSY;

                    case 0x00:
                        return FrameType.NACK_BUSY;
                      
                    default:
                        return FrameType.Erroneous;
                }
            }
            else if(crc_ok == true)
            {
                // Bit 7 of the control byte set means a standard frame, cleared means extended.
                if((RawData[0] & 0x80) == 0x80)
                {
                    return FrameType.Standard;
                }
                else
                {
                    return FrameType.Extended;
                }
            }

            return FrameType.Erroneous;
        }

        /// <summary>
        /// Verif if the frame is correct 
        /// </summary>
        /// <returns>Return true if the check succeed, otherwise false</returns>
        public bool IsCrcCorrect()
        {
            byte rcvCrc = RawData[RawData.Length - 1];
            byte computedCrc = ComputeChecksum();

            if (rcvCrc == computedCrc)
                return true;

            return false;
                
        }



        private string GetServiceAPCI()
        {
            ushort apci = GetApci();
            //Check for a match with the partial masks
            foreach (APCI_PartialMask mask in Enum.GetValues(typeof(APCI_PartialMask)))
            {
                //Get only the relevant 4 bits
                ushort applied_mask = (ushort)APCI_Mask.Partial;
                ushort masked_val = ((ushort)mask);

                if ((apci & applied_mask) == masked_val)
                {
                    return mask.ToString();
                }
            }
          
            //Check for a match with the full masks
            foreach (APCI_FullMask mask in Enum.GetValues(typeof(APCI_FullMask)))
            {
                //Get all the 10 bits
                ushort applied_mask = (ushort)APCI_Mask.Full;
                ushort masked_val = ((ushort)mask);

                if ((apci & applied_mask) == masked_val)
                {
                    return mask.ToString();
                }
            }

            return "";
        }

        /// <summary>
        /// The partial TPCI mask leaves out the sequence number, e.g. 0xC6 &amp; 0xC3 = 0xC2,
        /// giving T_ACK.
        /// </summary>
        private string GetServiceTPCI()
        {
            ushort tpci = GetTPCI();
            //Check for a match with the partial masks
            foreach (TPCI_PartialMask mask in Enum.GetValues(typeof(TPCI_PartialMask)))
            {
                //Apply the partial mask
                ushort applied_mask = (ushort)TPCI_Mask.Partial;
                //Get the value of the mask
                ushort masked_val = ((ushort)mask);

                //Check for a match
                if ((tpci & applied_mask) == masked_val)
                {
                    return mask.ToString();
                }
            }

            //Check for a match with the full masks
            foreach (TPCI_FullMask mask in Enum.GetValues(typeof(TPCI_FullMask)))
            {
                //Apply the 8bits mask
                ushort applied_mask = (ushort)TPCI_Mask.Full;
                //Get the value of the mask
                ushort masked_val = ((ushort)mask);

                //Check for a match
                if ((tpci & applied_mask) == masked_val)
                {
                    return mask.ToString();
                }


            }


            return "";
        }


        /// <summary>
        /// Every type other than standard takes the extended layout. Callers reach this only after
        /// IsStandardlOrExtended.
        /// </summary>
        private DestinationType GetDestinationType()
        {
            if(GetFrameType()==FrameType.Standard)
            {
                if((RawData[5] & 0x80) == 0x80)
                {
                    return DestinationType.GROUP_ADDRESS;
                }
                else
                {
                    return DestinationType.INDIVIDUAL_ADDRESS;
                }
            }
            else
            {
                if((RawData[1] & 0x80) == 0x80)
                {
                    return DestinationType.GROUP_ADDRESS;
                }
                else
                {
                    return DestinationType.INDIVIDUAL_ADDRESS;
                }
                
            }

            
        }

        /// <summary>
        /// This and the other address getters return 0 for any frame that is neither standard nor
        /// extended.
        /// </summary>
        private byte GetSourceIndividualAddressArea()
        {
            byte area=0;
  
            FrameType type = this.GetFrameType();
            switch(type)
            {
                case FrameType.Standard:
                    area = (byte)((RawData[1] >> 4) & 0x0F);
                    break;

                case FrameType.Extended:
                    area = (byte)((RawData[2] >> 4) & 0x0F);
                    break;
            }

            return area;
        }

        private byte GetSourceIndividualAddressLine()
        {
            byte line=0;
  
            FrameType type = this.GetFrameType();
            switch(type)
            {
                case FrameType.Standard:
                    line = (byte)(RawData[1] & 0x0F);
                    break;

                case FrameType.Extended:
                    line = (byte)(RawData[2] & 0x0F);
                    break;
            }

            return line;
        }

        private byte GetSourceIndividualAddressDevice()
        {
            byte device=0;
  
            FrameType type = this.GetFrameType();
            switch(type)
            {
                case FrameType.Standard:
                    device = RawData[2];
                    break;

                case FrameType.Extended:
                    device = RawData[3];
                    break;
            }

            return device;
        }

        private byte GetDestinationGroupAddressArea()
        {
            byte area=0;
  
            FrameType type = this.GetFrameType();
            switch(type)
            {
                case FrameType.Standard:
                    // The top five bits give the main group and the low three bits the middle
                    // group, e.g. 0x0A >> 3 = 1 and 0x0A & 0x07 = 2.
                    area = (byte)((RawData[3] >> 3) & 0x1F);
                    break;

                case FrameType.Extended:
                    area = (byte)((RawData[4] >> 3) & 0x1F);
                    break;
            }

            return area;
        }

        private byte GetDestinationGroupAddressLine()
        {
            byte line=0;
  
            FrameType type = this.GetFrameType();
            switch(type)
            {
                case FrameType.Standard:
                    line = (byte)(RawData[3] & 0x07);
                    break;

                case FrameType.Extended:
                    line = (byte)(RawData[4] & 0x07);
                    break;
            }

            return line;
        }

        private byte GetDestinationGroupAddressDevice()
        {
            byte device=0;
  
            FrameType type = this.GetFrameType();
            switch(type)
            {
                case FrameType.Standard:
                    device = RawData[4];
                    break;

                case FrameType.Extended:
                    device = RawData[5];
                    break;
            }

            return device;
        }

        
    

        private byte GetDestiantionIndividualAddressArea()
        {
            byte area=0;
  
            FrameType type = this.GetFrameType();
            switch(type)
            {
                case FrameType.Standard:
                    area = (byte)((RawData[3] >> 4) & 0x0F);
                    break;

                case FrameType.Extended:
                    area = (byte)((RawData[4] >> 4) & 0x0F);
                    break;
            }

            return area;
        }

        private byte GetDestinationIndividualAddressLine()
        {
            byte line=0;
  
            FrameType type = this.GetFrameType();
            switch(type)
            {
                case FrameType.Standard:
                    line = (byte)(RawData[3] & 0x0F);
                    break;

                case FrameType.Extended:
                    line = (byte)(RawData[4] & 0x0F);
                    break;
            }

            return line;
        }

        private byte GetDestinationIndividualAddressDevice()
        {
            byte device=0;
  
            FrameType type = this.GetFrameType();
            switch(type)
            {
                case FrameType.Standard:
                    device = RawData[4];
                    break;

                case FrameType.Extended:
                    device = RawData[5];
                    break;
            }

            return device;
        }



        /// <summary>
        /// Return the 8 bit TPCI
        /// </summary>
        /// <returns>TPCI as unsigned integer</returns>
        private byte GetTPCI()
        {
            FrameType type = this.GetFrameType();
            byte tpci=0;

            switch(type)
            {
                case FrameType.Standard:
                    tpci = RawData[6];
                    break;

                case FrameType.Extended:
                    tpci = RawData[7];
                    break;
            }

            return tpci;
        }

        /// <summary>
        /// Return the 10 bit APCI
        /// </summary>
        /// <returns>APCI as unsigned integer</returns>
        private ushort GetApci()
        {
            FrameType type = this.GetFrameType();
            ushort apci=0;

            switch(type)
            {
                case FrameType.Standard:
                    // The APCI spans the low two bits of the TPCI byte plus the following byte,
                    // e.g. 0x00 then 0x80 gives 0x080.
                    apci = (ushort)((RawData[6] & 0x03) << 8);
                    apci |= RawData[7];
                    break;

                case FrameType.Extended:
                    apci = (ushort)((RawData[7] & 0x03) << 8);
                    apci |= (RawData[8]);
                    break;
            }

            return apci;
        }

        /// <summary>
        /// Fetch the data lengths
        /// </summary>
        /// <returns>Length in bytes of the data</returns>
        private byte GetLength()
        {
            FrameType type = this.GetFrameType();
            byte length=0;

            switch(type)
            {
                case FrameType.Standard:
                    // A standard frame keeps its length in the low nibble of byte 5 (0 to 15); an
                    // extended frame uses the whole of byte 6.
                    length = (byte)(RawData[5] & 0x0f);
                    break;

                case FrameType.Extended:
                    length = RawData[6];
                    break;
            }

            return length;
        }

        /// <summary>
        /// True when the APCI matches a partial service whose value fits in the APCI byte. Group
        /// writes and responses use it only for a length of 0 or 1.
        /// </summary>
        private bool ShortDataFormat()
        {
            ushort apci = GetApci();

            //Check for a match with the partial masks
            foreach (APCI_PartialMask mask in Enum.GetValues(typeof(APCI_PartialMask)))
            {
                //Get only the relevant 4 bits
                ushort applied_mask = (ushort)APCI_Mask.Partial;
                ushort masked_val = ((ushort)mask);

                if ((apci & applied_mask) == masked_val)
                {

                    //A GroupValue_Write or A_GroupValue_Response
                    if (mask == APCI_PartialMask.A_GroupValue_Write || mask == APCI_PartialMask.A_GroupValue_Response)
                    {
                        //if there's more than 1 byte of data, then it's not using the short format
                        if (GetLength() > 1)
                        {
                            return false;
                        }
                    }

                    //In all the other cases, the short format is used, no matter the data length
                    return true;

                }
            }
          
            return false;

        }

        /// <summary>
        /// Compute the inverted XOR checksum of the frame
        /// </summary>
        /// <returns>The XOR checksum of the raw data</returns>
        private byte ComputeChecksum()
        {
            // The checksum is the XOR of every byte but the last, inverted, e.g. 0x12 ^ 0x34 =
            // 0x26, and ~0x26 = 0xD9 must be the final byte.
            byte crc = RawData[0];

            for (int i = 1; i < RawData.Length - 1; i++)
            {
                crc ^= RawData[i];
            }

            crc = (byte)(~crc);
            return crc;
        }

        private bool IsStandardlOrExtended()
        {
            FrameType t = GetFrameType();

            if(t==FrameType.Standard || t == FrameType.Extended)
            {
                return true;
            }

            return false;
        }
        
    }
}
