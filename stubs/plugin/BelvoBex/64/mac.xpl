Stand-in placeholder of the BelvoBex plugin package (64/mac.xpl): the real file is the maker's, not shipped here.
