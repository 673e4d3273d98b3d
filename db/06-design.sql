-- Layouts and designs submitted from the editor (SubmitLayout, SubmitDesign); tables of layouts in db/05-layouts.sql.

-- A new layout of a client type for a page type, by its author; answers its id.
CREATE FUNCTION vellevanx.addnewlayout(clienttypeid int, applyto varchar, author varchar) RETURNS text
LANGUAGE sql AS $$
    INSERT INTO layouts (clienttypeid, applyto, author) VALUES (clienttypeid, applyto, author) RETURNING layoutpk
$$;

CREATE FUNCTION vellevanx.addlayoutwell(layoutpk varchar, pageindex int, shadow int, whiteborder int, layoutx real, layouty real,
    layoutrotation real, layoutwidth real, layoutheight real, maskshape varchar DEFAULT NULL, OUT rowsaffected int)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO layoutwells VALUES (layoutpk, pageindex, shadow, whiteborder, layoutx, layouty, layoutrotation, layoutwidth, layoutheight, maskshape);
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;

CREATE FUNCTION vellevanx.addlayoutcaption(layoutpk varchar, captionlocationx real, captionlocationy real, captionwidth real, captionheight real,
    captionjustification varchar, fontpk varchar, fontsize real, fontstyle varchar, fontcolor varchar, captionindex int, OUT rowsaffected int)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO layoutcaptions VALUES (layoutpk, captionindex, captionlocationx, captionlocationy, captionwidth, captionheight,
        captionjustification, fontpk, fontsize, fontstyle, fontcolor);
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;

CREATE FUNCTION vellevanx.addlayouttocategory(layoutcategorypk int, layoutpk varchar, OUT rowsaffected int)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO layoutcategorylayouts VALUES (layoutcategorypk, layoutpk);
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;

-- The images the image server knows (DALVellevanImage): a guid, its kind and the urls of its three sizes.
CREATE TABLE vellevanimages (
    imageguid char(32) PRIMARY KEY DEFAULT replace(gen_random_uuid()::text, '-', ''),
    imagetype varchar(20) NOT NULL,
    name varchar(200),
    highresfile varchar(500) NOT NULL, lowresfile varchar(500) NOT NULL, thumbnailfile varchar(500) NOT NULL,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);

-- Designs: themes made from an editor project, with their pages, wells (embellishments, borders) and captions
ALTER TABLE themes ADD COLUMN userprojectclientid char(32), ADD COLUMN themecategory varchar(50), ADD COLUMN fontpk varchar(100),
    ADD COLUMN fontsize real, ADD COLUMN fontstyle varchar(20), ADD COLUMN fontcolor int, ADD COLUMN layoutcategorypk int,
    ADD COLUMN bookgenieenabled boolean NOT NULL DEFAULT false;
CREATE TABLE embellishments (
    embellishmentguid varchar(50) PRIMARY KEY,
    highresfile varchar(500), lowresfile varchar(500), thumbnailfile varchar(500),
    description varchar(300)
);
CREATE TABLE themepages (
    themepk char(32) NOT NULL REFERENCES themes,
    pagetype char(1) NOT NULL,
    pageindex smallint NOT NULL,
    layoutpk varchar(50) NOT NULL,
    isrepeatable boolean NOT NULL,
    backgroundpk varchar(50),
    PRIMARY KEY (themepk, pagetype, pageindex)
);
CREATE TABLE themewells (
    themepk char(32) NOT NULL REFERENCES themes,
    pagetype char(1) NOT NULL,
    pageindex smallint NOT NULL,
    wellindex smallint NOT NULL,
    embellishmentguid varchar(50) REFERENCES embellishments,
    bordercolor int, borderthickness real,
    PRIMARY KEY (themepk, pagetype, pageindex, wellindex)
);
CREATE TABLE themecaptions (
    themepk char(32) NOT NULL REFERENCES themes,
    pagetype char(1) NOT NULL,
    pageindex smallint NOT NULL,
    captionindex smallint NOT NULL,
    captiontext text, fontpk varchar(100), fontsize real, fontstyle varchar(20), fontcolor int, justification varchar(10),
    PRIMARY KEY (themepk, pagetype, pageindex, captionindex)
);

CREATE FUNCTION addnewbackground(backgroundpk varchar, highresfile varchar, lowresfile varchar, thumbnailfile varchar, description varchar,
    OUT rowsaffected int)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO backgrounds VALUES (backgroundpk, highresfile, lowresfile, thumbnailfile, description) ON CONFLICT ON CONSTRAINT backgrounds_pkey
    DO UPDATE SET highresfile = EXCLUDED.highresfile, lowresfile = EXCLUDED.lowresfile, thumbnailfile = EXCLUDED.thumbnailfile, description = EXCLUDED.description;
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;

CREATE FUNCTION addnewembellishment(guid varchar, highresfile varchar, lowresfile varchar, thumbnailfile varchar, description varchar,
    OUT rowsaffected int)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO embellishments VALUES (guid, highresfile, lowresfile, thumbnailfile, description) ON CONFLICT ON CONSTRAINT embellishments_pkey
    DO UPDATE SET highresfile = EXCLUDED.highresfile, lowresfile = EXCLUDED.lowresfile, thumbnailfile = EXCLUDED.thumbnailfile, description = EXCLUDED.description;
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;

-- A new design (a theme, work in progress); answers its id.
CREATE FUNCTION addnewdesign(description varchar, userprojectclientid varchar, clienttypeid int, themecategory varchar, fontpk varchar,
    fontsize real, fontstyle varchar, fontcolor int, layoutcategorypk int, bookgenieenabled boolean, isbacker boolean,
    clientthumbnail varchar DEFAULT NULL, clientimage varchar DEFAULT NULL) RETURNS text
LANGUAGE sql AS $$
    INSERT INTO themes (name, userprojectclientid, clienttypeid, lowresthumbnail, highresthumbnail, themecategory, fontpk, fontsize,
                        fontstyle, fontcolor, layoutcategorypk, bookgenieenabled, isbacker)
    VALUES (description, userprojectclientid, clienttypeid, clientthumbnail, clientimage, themecategory, fontpk, fontsize,
            fontstyle, fontcolor, layoutcategorypk, bookgenieenabled, isbacker)
    RETURNING themepk
$$;

-- Puts a background already stored (a design's own or an MDS theme's) in a theme.
CREATE FUNCTION addexistingbgtotheme(backgroundpk varchar, themepk varchar, OUT rowsaffected int)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO themebackgrounds SELECT themepk, b.backgroundpk FROM backgrounds b WHERE b.backgroundpk = addexistingbgtotheme.backgroundpk
    ON CONFLICT DO NOTHING;
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;

CREATE FUNCTION addpagetotheme(themepk varchar, pageindex smallint, layoutpk varchar, pagetype char, isrepeatable boolean,
    backgroundpk varchar DEFAULT NULL, OUT rowsaffected int)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO themepages VALUES (themepk, pagetype, pageindex, layoutpk, isrepeatable, backgroundpk);
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;

-- A well of a page the theme holds (a backer's pages are of type B); no row when the theme has no such page.
CREATE FUNCTION addwelltotheme(themepk varchar, pagetype char, pageindex smallint, wellindex smallint, embellishmentguid varchar DEFAULT NULL,
    bordercolor int DEFAULT NULL, borderthickness real DEFAULT NULL, OUT rowsaffected int)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO themewells SELECT p.themepk, p.pagetype, p.pageindex, wellindex, embellishmentguid, bordercolor, borderthickness
    FROM themepages p WHERE p.themepk = addwelltotheme.themepk AND p.pageindex = addwelltotheme.pageindex
      AND p.pagetype IN (addwelltotheme.pagetype, 'B');
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;

-- A caption of a theme's page, when the page's layout has a caption of that index; no row otherwise.
CREATE FUNCTION addcaptiontotheme(themepk varchar, pagetype char, pageindex smallint, captionindex smallint, captiontext text, fontpk varchar,
    fontsize real, fontstyle varchar, fontcolor int, justification varchar, OUT rowsaffected int)
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO themecaptions SELECT p.themepk, p.pagetype, p.pageindex, c.captionindex, captiontext, addcaptiontotheme.fontpk,
        addcaptiontotheme.fontsize, addcaptiontotheme.fontstyle, addcaptiontotheme.fontcolor, justification
    FROM themepages p JOIN layoutcaptions c ON c.layoutpk = p.layoutpk AND c.captionindex = addcaptiontotheme.captionindex
    WHERE p.themepk = addcaptiontotheme.themepk AND p.pageindex = addcaptiontotheme.pageindex AND p.pagetype IN (addcaptiontotheme.pagetype, 'B');
    GET DIAGNOSTICS rowsaffected = ROW_COUNT;
END
$$;
