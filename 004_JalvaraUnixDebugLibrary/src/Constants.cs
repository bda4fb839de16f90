namespace Jalvara.Unix.DebugLibrary {
    internal class Constants {
        /// <summary>
        /// DW_CHILDREN_no value <c>0</c>.
        /// </summary>
        public const byte DW_CHILDREN_no = 0;
        /// <summary>
        /// DW_CHILDREN_yes value <c>1</c>.
        /// </summary>
        public const byte DW_CHILDREN_yes = 1;
        /// <summary>
        /// Prefix of a mangled nested name; GetClassMethod checks it with an ordinal comparison.
        /// </summary>
        internal const string CxxMangledNestedNamePrefix = "_ZN";
        /// <summary>
        /// This indicate that the length of the data should be determine by reading the first byte. See <see cref="LoadVariableSize"/>
        /// </summary>
        internal const int VariableAbbrevLength = -1;
        /// <summary>
        /// For some reason, the size of an integer reveal of the count of bytes of the size. See <see cref="LoadIntSize"/>
        /// </summary>
        internal const int IntSizeLength = -2;
        /// <summary>
        /// For some reason, the size of an address reveal of the count of bytes of the size. See <see cref="LoadAddressSize"/>
        /// </summary>
        internal const int AddressSizeLength = -2;
    }
}
