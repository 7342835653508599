-- The table that DatabaseStore reads and writes when useDatabase is true: its columns stand in the order
-- DatabaseStore writes them, and OdbcCommandBuilder needs the primary key for its UPDATE.
CREATE TABLE Annotations (
	ImagePath VARCHAR(255) NOT NULL,
	ImageFile VARCHAR(255) NOT NULL,
	PageNumber INT NOT NULL,
	AnnotationData LONGTEXT,
	PRIMARY KEY (ImagePath, ImageFile, PageNumber)
);
