-- Layouts, themes and the editor's content feeds (sections, corners, backers), with the MDS admin services.
-- Statuses of MDS layouts and themes: W work in progress, R ready for review, A approved, P published, X rejected.

-- MDS layouts: an id as the admin tools name them (32 hex digits), author, name, (sub)category
ALTER TABLE mdslayouts ADD COLUMN id char(32) NOT NULL UNIQUE DEFAULT replace(gen_random_uuid()::text, '-', ''),
    ADD COLUMN authorid varchar(50), ADD COLUMN name varchar(200),
    ADD COLUMN categorypk int REFERENCES layoutcategories, ADD COLUMN subcategorypk int REFERENCES layoutcategories,
    ADD COLUMN updated timestamp NOT NULL DEFAULT LOCALTIMESTAMP;
-- Sub categories hang under a category; a category may name its default layout
ALTER TABLE layoutcategories ADD COLUMN parentcategorypk int REFERENCES layoutcategories, ADD COLUMN defaultlayoutid char(32);

-- Adds (id NULL) or updates an MDS layout, first making the new sub category when one is named; answers its id.
CREATE FUNCTION vellevanx.savemdstypelayout(id text, type int, clienttypeid int, layoutxml text, authorid text, category int,
    subcategory int, newsubcategory text, name text, makecategorydefault int) RETURNS text
LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE s int := NULLIF(subcategory, -1); c int := NULLIF(category, -1); result text;
BEGIN
    IF newsubcategory IS NOT NULL THEN
        INSERT INTO layoutcategories (clienttypeid, parentcategorypk) VALUES (savemdstypelayout.clienttypeid, c)
        RETURNING layoutcategorypk INTO s;
        INSERT INTO layoutcategorynames VALUES (s, 'en', newsubcategory);
    END IF;
    IF savemdstypelayout.id IS NULL THEN
        INSERT INTO mdslayouts AS m (type, clienttypeid, status, layoutxml, authorid, name, categorypk, subcategorypk)
        VALUES (savemdstypelayout.type, savemdstypelayout.clienttypeid, 'W', XMLPARSE(DOCUMENT savemdstypelayout.layoutxml),
                savemdstypelayout.authorid, savemdstypelayout.name, c, s)
        RETURNING m.id INTO result;
    ELSE
        UPDATE mdslayouts m SET type = savemdstypelayout.type, clienttypeid = savemdstypelayout.clienttypeid,
            layoutxml = XMLPARSE(DOCUMENT savemdstypelayout.layoutxml), authorid = savemdstypelayout.authorid,
            name = savemdstypelayout.name, categorypk = c, subcategorypk = s, updated = LOCALTIMESTAMP
        WHERE m.id = savemdstypelayout.id RETURNING m.id INTO result;
        IF result IS NULL THEN RAISE EXCEPTION 'No layout with id %.', savemdstypelayout.id; END IF;
    END IF;
    IF makecategorydefault = 1 THEN
        UPDATE layoutcategories SET defaultlayoutid = result WHERE layoutcategorypk = COALESCE(s, c);
    END IF;
    RETURN result;
END
$$;

-- Layouts the editor submitted (SubmitLayout, procedures in db/06-design.sql): wells, captions, categories
CREATE TABLE layouts (
    layoutpk char(32) PRIMARY KEY DEFAULT replace(gen_random_uuid()::text, '-', ''),
    clienttypeid int NOT NULL,
    applyto varchar(10) NOT NULL,
    author varchar(50),
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);
CREATE TABLE layoutwells (
    layoutpk char(32) NOT NULL REFERENCES layouts,
    pageindex int NOT NULL,
    shadow int NOT NULL, whiteborder int NOT NULL,
    layoutx real NOT NULL, layouty real NOT NULL, layoutrotation real NOT NULL, layoutwidth real NOT NULL, layoutheight real NOT NULL,
    maskshape varchar(100)
);
CREATE TABLE layoutcaptions (
    layoutpk char(32) NOT NULL REFERENCES layouts,
    captionindex int NOT NULL,
    captionlocationx real NOT NULL, captionlocationy real NOT NULL, captionwidth real NOT NULL, captionheight real NOT NULL,
    captionjustification varchar(10), fontpk varchar(100), fontsize real, fontstyle varchar(20), fontcolor varchar(20)
);
CREATE TABLE layoutcategorylayouts (
    layoutcategorypk int NOT NULL REFERENCES layoutcategories,
    layoutpk char(32) NOT NULL REFERENCES layouts,
    PRIMARY KEY (layoutcategorypk, layoutpk)
);

-- A submitted layout as a TypeLayout document (the fields of VellevanX.Core.Schemas.Layouts)
CREATE FUNCTION layoutdocument(pk char) RETURNS xml LANGUAGE sql STABLE AS $$
    SELECT xmlelement(name "TypeLayout", xmlattributes(l.layoutpk AS id, l.clienttypeid AS "clientTypeID", l.applyto AS "applyTo",
            (SELECT string_agg(c.layoutcategorypk::text, ',' ORDER BY 1) FROM layoutcategorylayouts c WHERE c.layoutpk = l.layoutpk) AS categories),
        xmlelement(name "GraphicItems", (SELECT xmlagg(xmlelement(name "GraphicItem", xmlattributes(w.pageindex AS "pageIndex",
                w.layoutx AS "positionX", w.layouty AS "positionY", w.layoutwidth AS width, w.layoutheight AS height,
                w.layoutrotation AS rotation, w.whiteborder AS "whiteBorder", w.shadow AS shadow, w.maskshape AS "maskShape"))
            ORDER BY w.pageindex) FROM layoutwells w WHERE w.layoutpk = l.layoutpk)),
        xmlelement(name "CaptionItems", (SELECT xmlagg(xmlelement(name "CaptionItem", xmlattributes(c.captionindex AS "pageIndex",
                c.captionlocationx AS "captionLocationX", c.captionlocationy AS "captionLocationY", c.captionwidth AS "captionWidth",
                c.captionheight AS "captionHeight", c.captionjustification AS "captionJustification", c.fontpk AS "captionFontName",
                c.fontsize AS "captionFontSize", c.fontstyle AS "captionFontStyle", c.fontcolor AS "captionFontColor"))
            ORDER BY c.captionindex) FROM layoutcaptions c WHERE c.layoutpk = l.layoutpk)))
    FROM layouts l WHERE l.layoutpk = pk
$$;

-- Makes each submitted layout not yet in the MDS an MDS layout (same id, work in progress); answers how many.
CREATE FUNCTION vellevanx.convertmdslayouts() RETURNS int LANGUAGE sql AS $$
    WITH added AS (
        INSERT INTO mdslayouts (id, type, clienttypeid, status, layoutxml, authorid, categorypk)
        SELECT l.layoutpk, (SELECT min(s.producttypepk) FROM productsubtypes s WHERE s.clienttypeid = l.clienttypeid), l.clienttypeid,
               'W', layoutdocument(l.layoutpk), l.author,
               (SELECT min(c.layoutcategorypk) FROM layoutcategorylayouts c WHERE c.layoutpk = l.layoutpk)
        FROM layouts l WHERE NOT EXISTS (SELECT 1 FROM mdslayouts m WHERE m.id = l.layoutpk)
        RETURNING 1)
    SELECT count(*)::int FROM added
$$;

-- MDS theme categories (a tree), named by language
CREATE TABLE mdsthemecategories (
    pk bigserial PRIMARY KEY,
    parentcategory bigint REFERENCES mdsthemecategories,
    sortorder int NOT NULL DEFAULT 0
);
CREATE TABLE mdsthemecategorynames (
    pk bigint NOT NULL REFERENCES mdsthemecategories,
    language varchar(10) NOT NULL,
    name varchar(200) NOT NULL,
    PRIMARY KEY (pk, language)
);
INSERT INTO mdsthemecategories (parentcategory, sortorder) VALUES (NULL, 1), (NULL, 2), (1, 1), (2, 1);
INSERT INTO mdsthemecategorynames VALUES (1, 'en', 'Everyday'), (1, 'fr', 'Quotidien'), (2, 'en', 'Seasons'), (2, 'fr', 'Saisons'),
    (3, 'en', 'Family'), (4, 'en', 'Summer');

-- Themes: MDS themes (a document from the admin tools) and designs made in the editor (db/06-design.sql)
CREATE TABLE themes (
    themepk char(32) PRIMARY KEY DEFAULT replace(gen_random_uuid()::text, '-', ''),
    name varchar(200) NOT NULL DEFAULT '',
    producttypeid int, productsubtypeid int, clienttypeid int,
    designername varchar(100), editorname varchar(100), tags varchar(500),
    lowresthumbnail varchar(500), highresthumbnail varchar(500),
    themexml xml,
    status char(1) NOT NULL DEFAULT 'W',
    isbacker boolean NOT NULL DEFAULT false,
    created timestamp NOT NULL DEFAULT LOCALTIMESTAMP,
    updated timestamp NOT NULL DEFAULT LOCALTIMESTAMP
);
CREATE TABLE themethemecategories (
    themepk char(32) NOT NULL REFERENCES themes,
    categorypk bigint NOT NULL REFERENCES mdsthemecategories,
    sortorder smallint NOT NULL DEFAULT 0,
    PRIMARY KEY (themepk, categorypk)
);
CREATE TABLE backgrounds (
    backgroundpk varchar(50) PRIMARY KEY,
    highresfile varchar(500), lowresfile varchar(500), thumbnailfile varchar(500),
    description varchar(300)
);
CREATE TABLE themebackgrounds (
    themepk char(32) NOT NULL REFERENCES themes,
    backgroundpk varchar(50) NOT NULL REFERENCES backgrounds,
    PRIMARY KEY (themepk, backgroundpk)
);

-- Adds (themepk NULL) or updates an MDS theme and the backgrounds its document lists
-- (//background[@id] with highres, lowres, thumbnail); answers its id.
CREATE FUNCTION vellevanx.savetheme(themepk text, themexml text, producttypeid int, productsubtypeid int, designername text,
    editorname text, tags text, lowresthumbnail text, highresthumbnail text) RETURNS text
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
DECLARE doc xml := XMLPARSE(DOCUMENT themexml); result text;
BEGIN
    IF themepk IS NULL THEN
        INSERT INTO themes AS t (name, producttypeid, productsubtypeid, designername, editorname, tags, lowresthumbnail, highresthumbnail, themexml)
        VALUES ('', producttypeid, productsubtypeid, designername, editorname, tags, lowresthumbnail, highresthumbnail, doc)
        RETURNING t.themepk INTO result;
    ELSE
        UPDATE themes t SET producttypeid = savetheme.producttypeid, productsubtypeid = savetheme.productsubtypeid,
            designername = savetheme.designername, editorname = savetheme.editorname, tags = savetheme.tags,
            lowresthumbnail = savetheme.lowresthumbnail, highresthumbnail = savetheme.highresthumbnail, themexml = doc, updated = LOCALTIMESTAMP
        WHERE t.themepk = savetheme.themepk RETURNING t.themepk INTO result;
        IF result IS NULL THEN RAISE EXCEPTION 'No theme with id %.', themepk; END IF;
    END IF;
    UPDATE themes t SET name = COALESCE((xpath('/*/@name', doc))[1]::text, ''),
        clienttypeid = (SELECT min(s.clienttypeid) FROM productsubtypes s WHERE s.producttypepk = savetheme.producttypeid)
    WHERE t.themepk = result;
    INSERT INTO backgrounds AS b SELECT x.* FROM xmltable('//background[@id]' PASSING doc COLUMNS id text PATH '@id',
        h text PATH 'highres', l text PATH 'lowres', th text PATH 'thumbnail', d text PATH '@name') x
    ON CONFLICT (backgroundpk) DO UPDATE SET highresfile = EXCLUDED.highresfile, lowresfile = EXCLUDED.lowresfile,
        thumbnailfile = EXCLUDED.thumbnailfile, description = EXCLUDED.description;
    INSERT INTO themebackgrounds SELECT result, x.id FROM xmltable('//background[@id]' PASSING doc COLUMNS id text PATH '@id') x
    ON CONFLICT DO NOTHING;
    RETURN result;
END
$$;

-- The editor's sections, named by language, and photo corners
CREATE TABLE sections (
    sectionpk serial PRIMARY KEY,
    clienttypeid int NOT NULL REFERENCES producttypes,
    sortorder int NOT NULL DEFAULT 0
);
CREATE TABLE sectionnames (
    sectionpk int NOT NULL REFERENCES sections,
    language varchar(10) NOT NULL,
    name varchar(200) NOT NULL,
    PRIMARY KEY (sectionpk, language)
);
INSERT INTO sections (clienttypeid, sortorder) VALUES (101, 1), (101, 2), (101, 3);
INSERT INTO sectionnames VALUES (1, 'en', 'Seniors'), (1, 'fr', 'Finissants'), (2, 'en', 'Sports'), (2, 'fr', 'Sports'), (3, 'en', 'Clubs');
CREATE TABLE corners (
    cornerpk serial PRIMARY KEY,
    name varchar(100) NOT NULL,
    highresfile varchar(500) NOT NULL, lowresfile varchar(500) NOT NULL, thumbnailfile varchar(500) NOT NULL,
    sortorder int NOT NULL DEFAULT 0
);
INSERT INTO corners (name, highresfile, lowresfile, thumbnailfile, sortorder) VALUES
    ('Classic black', 'app-storage:/MDS/Static/Corners/black_hi.png', 'app-storage:/MDS/Static/Corners/black_lo.png', 'app-storage:/MDS/Static/Corners/black_th.png', 1),
    ('Gold', 'app-storage:/MDS/Static/Corners/gold_hi.png', 'app-storage:/MDS/Static/Corners/gold_lo.png', 'app-storage:/MDS/Static/Corners/gold_th.png', 2);
